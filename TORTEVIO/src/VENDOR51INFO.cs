using System;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// Filled by the vendor library's VDR51 calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VENDOR51INFO {
    }
}
