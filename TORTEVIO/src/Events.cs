using System;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// Named events of kernel32, addressed by int handles; WaitForSingleObject gives 0 when the
    /// event was signalled and 258 on timeout, and -1 as timeout waits for ever.
    /// </summary>
    public class Events {
        [DllImport("kernel32.dll")]
        public static extern int CreateEvent(int lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll")]
        public static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll")]
        public static extern bool ResetEvent(int hEvent);

        [DllImport("kernel32.dll")]
        public static extern bool PulseEvent(int hEvent);
    }
}
