/*
 * Callback signatures that receive one system or process record plus an opaque pointer.
 */
using System;

namespace TORTEVIO {
    public delegate void GetSystemInfoDelegate(VV_SYSTEM_INFO pInfo, IntPtr lParam);
    public delegate void GetProcessListDelegate(VV_PROCESS_INFO pInfo, IntPtr lParam);
}
