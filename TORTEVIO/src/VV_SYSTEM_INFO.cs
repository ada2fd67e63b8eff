/*
 * Receives the agent's version string; as an [In, Out] class it is filled in place by
 * vv_getSystemInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// Filled by vv_getSystemInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public class VV_SYSTEM_INFO {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=vvconsts.VV_AGENTVERSIONSTRING_LENGTH)]
        public string strAgentVersion;
    }
}
