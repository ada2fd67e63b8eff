using System;




namespace Maestro
{
	/// <summary>
	/// Constants used by Maestro
	/// </summary>
	public class Const
	{
    /// <summary>
    /// The message that windows sends to all applications when the shutdown 
    /// request is received.
    /// </summary>
    public const int WM_QUERYENDSESSION = 0x0011;

    /// <summary>
    /// The message that windows sends to all running applications when 
    /// power is about to change (battery low, suspend requested, resume...).
    /// </summary>
    public const int WM_POWERBROADCAST = 0x0218;

    /// <summary>
    /// The system is about to run out of power, the system 
    /// will shortly shut down.
    /// </summary>
    public const int PBT_APMBATTERYLOW = 0x0009;     

    /// <summary>
    /// The system has detected an OEM-defined event.
    /// </summary>
    public const int PBT_APMOEMEVENT = 0x000B; 

    /// <summary>
    /// The power source has changed. 
    /// called when computer running on batteries and just plugged into a charge,
    /// or when computer running on a charger and unplugged and running on batteries
    /// </summary>
    public const int PBT_APMPOWERSTATUSCHANGE = 0x000A; 

    /// <summary>
    /// Suspension request denied.
    /// </summary>
    public const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
    
    /// <summary>
    /// The system is resuming operation. 
    /// This occurs only if the system resumed automatically.
    /// </summary>
    public const int PBT_APMRESUMEAUTOMATIC = 0x0012; 

    /// <summary>
    /// The system is resuming operation. 
    /// IMPORTANT: After this event, the system 
    /// will not continue to the next resume check-point, 
    /// only the WM_POWERBROADCAST notification is sent.
    /// DOES NOT GUARANTEE NETWORK CONNECTION IMMEDIATELY!
    /// Eg - users often log in after this.
    /// </summary>
    public const int PBT_APMRESUMECRITICAL = 0x0006;

    /// <summary>
    /// The system has resumed operation after being suspended.
    /// DOES NOT GUARANTEE NETWORK CONNECTION IMMEDIATELY!
    /// Eg - users often log in after this.
    /// </summary>
    public const int PBT_APMRESUMESUSPEND = 0x0007;   

    /// <summary>
    /// The computer is about to enter a suspended state.
    /// </summary>
    public const int PBT_APMSUSPEND = 0x0004;

    /// <summary>
    /// The WPARAM value for WM_POWERBROADCAST when
    /// requesting permission to suspend the computer.
    /// </summary>
    public const int PBT_APMQUERYSUSPEND = 0x0000;    

    /// <summary>
    /// LPARAM: user is logging off
    /// </summary>
    public const int ENDSESSION_LOGOFF = unchecked((int)0x80000000);

    /// <summary>
    /// LPARAM: user is logging off
    /// </summary>
    public const Int64 ENDSESSION_LOGOFF_64bit = 0x80000000;

    /// <summary>
    /// Windows broadcast value that means reject shut down request
    /// </summary>
    public const int BROADCAST_QUERY_DENY = 1112363332;

    /// <summary>
    /// Allow shut down
    /// </summary>
    public const int SHUT_DOWN = 1;

    /// <summary>
    /// Cancel shut down
    /// </summary>
    public const int PREVENT_SHUT_DOWN = 0;

    #region Resource Files

    /// <summary>
    /// The resource file name specified in the setting. Used in the class Messages
    /// </summary>
    public const String strResourceFile = "Maestro.Resources.Messages";
    /// <summary>
    /// These names must match the embedded resource names, as LogMessages passes the same string to
    /// its ResourceManager.
    /// </summary>
    public const String strStatusResourceFile = "Maestro.Resources.StatusMessages";
    /// <summary>
    /// A rename of the LogMessages resx must be mirrored here and in the generated class.
    /// </summary>
    public const String strLogResourceFile = "Maestro.Resources.LogMessages";

    #endregion



    /// <summary>
    /// Agent Maestro Request event.
    /// </summary>
    public const String AgentAttentionRequest = @"VV-BACKUP-MAESTRO-ATTENTION-7C485281-058A-4b9c-B329-2F72184A2BB7";
    
    /// <summary>
    /// Name of the log file.
    /// </summary>
    public const String sLogFileName = @"Maestro.txt";

    /// <summary>
    /// Date format for log file.
    /// </summary>
    public const String sDateFormat = "MMMd h':'mm";

    /// <summary>
    /// Marks a new log file being started.
    /// </summary>
    public const String sSeparater = "---------------------------------------";

    /// <summary>
    /// Where settings are stored
    /// </summary>
    public const string sConfigFile = "Maestro.cfg";

    #region Constants For Blocking Until Event

    /// <summary>
    /// Result of a WaitForSingleObject function
    /// </summary>
    public const int WAIT_OBJECT_0 = 0;

    #endregion Constants For Blocking Until Event

    /// <summary>
    /// Mutex ID
    /// </summary>
    public const String sMutexGUID = "73DE48F7-77FE-421a-877D-7B7F970675B3";

    /// <summary>
    /// Sets the shutdown priority for win32. Needed to shutdown before services 
    /// that could keep your system reachable for backups. Reboot/Shutdown operations
    /// will not be complete until everything in a group LOWER than this priority 
    /// has been closed, so once Maestro is started, no services will start again
    /// even after they are closed. Ending tasks in task manager can also cause 
    /// this to break.
    /// </summary>
    /// <remarks>
    /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnclintgen/html/sysshutoff.asp
    /// </remarks>
    public const uint nShutdownPriority = 0x3FE;

    #region Tool tips

    /// <summary>
    /// tool tip timeout - default for balloon tips
    /// </summary>
    public const int balloonTipTimeout = 30;

    /// <summary>
    /// Tool tip is only 63 chars long
    /// </summary>
    public const int maxTooltipLength = 63;

    #endregion

    #region Registry settings

    /// <summary>
    /// The reg value lives here
    /// </summary>
    public const String regKeyAgent = "Software\\TalviVel\\InfoStage\\Agent";

    /// <summary>
    /// Registry setting
    /// </summary>
    public const String regValueAgentDir = "ClientDataDir";

    /// <summary>
    /// Value name read under regKeyAgent, alongside regValueAgentDir.
    /// </summary>
    public const String regValueAgentCulture = "AgentCulture";

    #endregion


  }
}
