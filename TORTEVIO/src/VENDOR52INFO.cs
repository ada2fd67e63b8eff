using System;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// Filled by the vendor library's VDR52 calls: the resource ids of the tray icons.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VENDOR52INFO {
        public int nIconTrayReady;
        public int nIconTrayDis;
        public int nIconTrayRun;
    }
}
