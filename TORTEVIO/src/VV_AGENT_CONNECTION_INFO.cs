using System;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// How to reach an agent; the strings are fixed-size buffers of the VV_*_LENGTH sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct VV_AGENT_CONNECTION_INFO {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=vvconsts.VV_HOSTNAME_LENGTH)]
        public string strHostName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=vvconsts.VV_DOMAINNAME_LENGTH)]
        public string strDomainName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=vvconsts.VV_USERNAME_LENGTH)]
        public string strUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=vvconsts.VV_PASSWORD_LENGTH)]
        public string strPassword;
        public int nPort;
        public bool bUseWindowsAuth;
    }
}
