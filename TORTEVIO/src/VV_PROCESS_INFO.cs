using System;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// One running process of the agent, as vv_getProcessList hands it to its callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct VV_PROCESS_INFO {
        public int command;
        public int processId;
        public int status;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
        public string taskName;
    }
}
