using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    /// <summary>
    /// Native entry points of the agent connector library (LibVsmp); each returns an int status,
    /// and the agent is addressed by the int handle that a create call fills in.
    /// </summary>
    public class VSMPConnector {
        [DllImport("LibVsmp.dll")]
        public static extern int vv_createVSMPConnector(ref int phVSMP, ref VV_AGENT_CONNECTION_INFO pInfo);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_createLocalVSMPConnector(ref int phVSMP);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_deleteVSMPConnector(int hVSMP);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_testConnection(int hVSMP);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_getProcessList(int hVSMP, GetProcessListDelegate callBack, IntPtr lParam);

        /// <summary>
        /// Writes the status message of one process into the caller's StringBuilder.
        /// </summary>
        [DllImport("LibVsmp.dll")]
        public static extern int vv_getProgress(int hVSMP, int processId, StringBuilder strStatusMessage, int nSize);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_stopProcess(int hVSMP, int processId, bool bForce);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_getSystemInfo(int hVSMP, [In, Out] VV_SYSTEM_INFO pInfo);

        [DllImport("LibVsmp.dll")]
        public static extern string vv__getAgentDirectory();

        [DllImport("LibVsmp.dll")]
        public static extern int vv_setNetworkState(int hVSMP, uint state);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_getMissFailJobs(int hVSMP, ref uint missed, ref uint failed);

        [DllImport("LibVsmp.dll")]
        public static extern int vv_doMissFailJobs(int hVSMP, JobAction missed, JobAction failed);
    }
}
