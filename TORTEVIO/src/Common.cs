/*
 * Shared constants and native bindings for task data files. vvconsts holds file names, buffer
 * lengths, format strings and a helper that joins two 32-bit halves into a long. VTaskDataProxy
 * declares handle-based entry points into fl.dll. A proxy handle comes back through a ref int, is
 * passed to the load, get, set and save calls, and is released with vv_deleteTaskDataProxy. Each
 * call returns an int status.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TORTEVIO {
    public class vvconsts {
        public const string VV_GLOBAL_FILE = "Global.vvc";
        public const string VV_TASKFILE_EXTENSION = ".vvc";
        public const int VV_HOSTNAME_LENGTH = 100;
        public const int VV_DOMAINNAME_LENGTH = 100;
        public const int VV_USERNAME_LENGTH = 100;
        public const int VV_PASSWORD_LENGTH = 100;
        public const int VV_SYSTEMNAME_LENGTH = 100;
        public const int VV_OSVERSIONSTRING_LENGTH = 100;
        public const int VV_AGENTVERSIONSTRING_LENGTH = 100;
        public const int VV_AGENTBUILDDATESTRING_LENGTH = 100;
        public const int VV_BUILDVERSION_LENGTH = 100;

        // Date and time format avaible for display of backup and restore dates
        public const string ISO_DATE_TIME_FORMAT = "d-MMM-yyyy H:mm:ss.ff zzz";

        /// file to log backup status information
        public const string BACKUP_STATUS_LOG = "BackupStatus.xml";

        /// file to log restore status information
        public const string RESTORE_STATUS_LOG = "RestoreStatus.xml";

        /// <summary>
        /// Shifts hi into the upper 32 bits and adds lo as unsigned so its sign bit is not
        /// extended: hi = 1, lo = -1 gives 4294967296 + 4294967295 = 8589934591. Without the uint
        /// cast, the same input would give 4294967295.
        /// </summary>
        public static long convertToInt64(int hi, int lo) {
            long ret = hi;
            ret <<= 32;
            ret += (uint)lo;
            return ret;

        }
        
    }

    public class VTaskDataProxy {
        [DllImport("fl.dll")]
        public static extern int vv_createTaskDataProxy(ref int phProxy);

        [DllImport("fl.dll")]
        public static extern int vv_deleteTaskDataProxy(int hProxy);
        
        /// <summary>
        /// String parameters without a MarshalAs attribute still go out as ANSI, the DllImport
        /// default, which matches the LPStr ones.
        /// </summary>
        [DllImport("fl.dll")]
        public static extern int vv_loadTaskData(int hProxy, int hVSMP, string strFileName);
        
        [DllImport("fl.dll")]
        public static extern int vv_loadTaskDataLocally(int hProxy, string strFileName);
        
        /// <summary>
        /// The content comes back as a VARIANT marshaled into the ref object, so the caller
        /// receives whatever managed type the native side stored in it.
        /// </summary>
        [DllImport("fl.dll")]
        public static extern int vv_loadTaskDataContent(int hProxy, int hVSMP, string strFileName, 
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref object strFileContent);

        [DllImport("fl.dll")]
        public static extern int vv_setString(int hProxy, int token, [In, MarshalAs(UnmanagedType.LPStr)] String str);
        
        [DllImport("fl.dll")]
        public static extern int vv_setNumeric(int hProxy, int token, int n);

        [DllImport("fl.dll")]
        public static extern int vv_setPassword(int hProxy, int token, [In, MarshalAs(UnmanagedType.LPStr)] String str);

        [DllImport("fl.dll")]
        public static extern int vv_getString(int hProxy, int token, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pVar);

        [DllImport("fl.dll")]
        public static extern int vv_getPassword(int hProxy, int token, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pVar);

        [DllImport("fl.dll")]
        public static extern int vv_getNumeric(int hProxy, int token, ref int pn);

        [DllImport("fl.dll")]
        public static extern int vv_deleteToken(int hProxy, int token);

        /// <summary>
        /// The native side writes into the StringBuilder's buffer, so the caller must give it
        /// enough capacity beforehand.
        /// </summary>
        [DllImport("fl.dll")]
        public static extern int vv_getBuildVersion(int hProxy, System.Text.StringBuilder strVersion);
        
        [DllImport("fl.dll")]
        public static extern int vv_getFileVersion(int hProxy, ref int pFileVersion);

        /// <summary>
        /// Booleans travel as int here and in vv_setBool, unlike vv_isValidTaskName, which takes a
        /// marshaled bool.
        /// </summary>
        [DllImport("fl.dll")]
        public static extern int vv_getBool(int hProxy, int token, ref int pn);

        [DllImport("fl.dll")]
        public static extern int vv_setBool(int hProxy, int token, int n);


        [DllImport("fl.dll")]
        public static extern int vv_saveTaskData(int hProxy, int hVSMP, [MarshalAs(UnmanagedType.LPStr)] string strFileName);

        [DllImport("fl.dll")]
        public static extern int vv_saveTaskDataLocally(int hProxy, [MarshalAs(UnmanagedType.LPStr)] string strFileName);
        
        [DllImport("fl.dll")]
        public static extern int vv_saveTaskDataFromContent(int hProxy, int hVSMP,
            [MarshalAs(UnmanagedType.LPStr)]string strFileName,
            [MarshalAs(UnmanagedType.LPStr)]string strFileContent);

        [DllImport("fl.dll")]
        public static extern int vv_createTaskData(int hProxy, int hVSMP);

        [DllImport("fl.dll")]
        public static extern int vv_createRawTaskData(int hProxy,
            string buildVersion, int vvcVersion);
      
        /// <summary>
        /// A ref bool is marshaled as a four-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("fl.dll")]
        public static extern int vv_isValidTaskName(
            [In,
                MarshalAs(UnmanagedType.LPStr)] 
            String taskName, ref bool bValid);

    }
}
