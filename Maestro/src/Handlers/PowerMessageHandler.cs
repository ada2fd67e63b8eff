using System;
using Maestro;
using System.Windows.Forms;

namespace Maestro.Handlers
{
    /// <summary>
    /// This handler listens for and intercepts events from Win32 API messages.
    /// Once an event has been received, PowerMessageHandler will decided if it
    /// needs to be dealt with.
    /// </summary>
    public class PowerMessageHandler : BaseHandler
    {
        /// <summary>
        /// These codes are internal to this class; only DENY and SLEEP_DENY change the message
        /// result.
        /// </summary>
        private const int POWER_RESPONSE_ERROR = 0;
        private const int POWER_RESPONSE_IGNORE = 1;
        private const int POWER_RESPONSE_OK = 4;
        private const int POWER_RESPONSE_DENY = 5;
        private const int POWER_RESPONSE_SLEEP_OK = 6;
        private const int POWER_RESPONSE_SLEEP_DENY = 7;

        private bool bShutDown;
        private bool bSuspend;
        private bool bLogOff;
		private IntPtr mainForm;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public PowerMessageHandler(Settings settings)
        {
            this.Settings = settings;
            bShutDown = false;
            bSuspend = false;
            bLogOff = false;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void InitializeEvent(IntPtr mainForm, 
			NotificationHandler notification, BalloonHandler balloon, bool verbose)
        {
            InitializeEvent(notification, balloon, verbose);
			this.mainForm = mainForm;
        }

        /// <summary>
        /// Initializes the event.
        /// </summary>
        /// <param name="verbose">true if verbose.</param>
        public override void InitializeEvent(NotificationHandler notification, 
			BalloonHandler balloon, bool verbose)
        {
            base.InitializeEvent(notification, balloon, verbose);
        }

        #region Message Loop Icoming Message Processing Methods
        /// <summary>
        /// HandleMessage
        /// 
        /// Recieves window messages from the Form's message loop.  The
        /// messags are then processed to determine if a power event is
        /// going on.
        /// </summary>
        /// <param name="m">The WIN32 message.</param>
        /// <param name="bLaunchWebCC">IN/OUT.  If the user does not want to shutdown
        /// The launch web CC flag will be turned on, which will pop up the web
        /// command center if possible (browser present).</param>
        /// <returns>Returns false if the request was denied or an error
        /// occurred; otherwise true.</returns>
        public bool HandleMessage(ref Message m, ref bool bLaunchWebCC)
        {
            const int POWERBROADCAST_SHUTDOWN_EVENT = 17;
            const uint ENDSESSION_LOGOFF = 0x80000000;
            const int POWERBROADCAST_SUSPEND_EVENT = 536;
            const int POWERBROADCAST_PERMISION_TO_SUSPEND_EVENT = 0x0000;
            const int BROADCAST_QUERY_DENY = 0x424D5144;
            // Messages other than the two handled keep IGNORE, so HandleMessage returns true for
            // them.
            int power_response_ok = POWER_RESPONSE_IGNORE;


            switch (m.Msg)
            {
                // Shutdown/reboot event message is queued.
                case POWERBROADCAST_SHUTDOWN_EVENT: // WM_QUERYENDSESSION
                {
                    if( System.IntPtr.Size == 4 )
                    {
                        // LParam carries flags; the logoff flag counts alone or with others.
                        bLogOff = ((m.LParam.ToInt32() & unchecked((int)ENDSESSION_LOGOFF)) != 0);
                    }
                    else
                    {
                        // On 64-bit the flag is compared unsigned, so the sign-extended 32-bit
                        // form is not used.
                        bLogOff = ((m.LParam.ToInt64() & (long)ENDSESSION_LOGOFF) != 0);
                    }                   
                    
                    bShutDown = true;
                    bSuspend = false;
                    // Only QueryEndSession runs here, because bShutDown is set and bSuspend
                    // cleared just above.
                    power_response_ok = AnalyzeSettings(ref bLaunchWebCC);
                    if( POWER_RESPONSE_DENY == power_response_ok )
                    {
						// The block reason is registered once and kept until a later shutdown
						// query is allowed.
						if(TORTEVIO.Platform.Current.IsRegisterShutdownBlockReasonRequired == true
							&& TORTEVIO.Platform.Current.IsShutdownBlockReasonRegistered == false)
						{
							string sReason = Utility.GetString ( "#msgShutdownBlockReason" );
							TORTEVIO.Platform.Current.CreateShutdownBlockReason(mainForm, sReason);
							Utility.LogMessage(Verbose, "#log_shutdown_registered");
						}

                        // A zero result to WM_QUERYENDSESSION asks Windows not to end the session.
                        m.Result = IntPtr.Zero;
                        Balloon.Invoke(BalloonStatus.PREVENT_SHUTDOWN);                      
                    }
                    else if (POWER_RESPONSE_OK == power_response_ok
						&& TORTEVIO.Platform.Current.IsRegisterShutdownBlockReasonRequired == true 
						&& TORTEVIO.Platform.Current.IsShutdownBlockReasonRegistered == true )
					{
						// Removes the reason registered by an earlier denial so the system can
						// shut down.
						TORTEVIO.Platform.Current.DestroyShutdownBlockReason(mainForm);
						Utility.LogMessage(Verbose, "#log_shutdown_unregistered");
					}
                    
                    break;
                }
                // System is suspending operation.
                case POWERBROADCAST_SUSPEND_EVENT:// WM_POWERBROADCAST
                {
                    // wParam = WPARAM - Event decriptor. Can be one of the following values:
                    // PBT_APMQUERYSUSPEND 0x0000 - Requests permission to suspend ...
                    bool bSuspendRequested = false;
                    if( System.IntPtr.Size == 4 )
                    {
                        // Only PBT_APMQUERYSUSPEND asks permission; other power events leave the
                        // response at ignore.
                        bSuspendRequested = (m.WParam.ToInt32() == POWERBROADCAST_PERMISION_TO_SUSPEND_EVENT);
                    }
                    else
                    {
                        bSuspendRequested = (m.WParam.ToInt64() == POWERBROADCAST_PERMISION_TO_SUSPEND_EVENT);
                    }

                    if (bSuspendRequested)
                    {
                        bShutDown = false;
                        bSuspend = true;
                        power_response_ok = AnalyzeSettings(ref bLaunchWebCC);
                        if (POWER_RESPONSE_SLEEP_DENY == power_response_ok)
                        {
                            // Powersetting setting prevents you from going to sleep.

                            // Returning BROADCAST_QUERY_DENY vetoes the suspend request.
                            m.Result = (System.IntPtr)BROADCAST_QUERY_DENY;
                        }
                    }
                    break;
                }
            }

            // ERROR, DENY and SLEEP_DENY give false, so an exception inside the analysis is
            // reported as a denial.
            switch (power_response_ok)
            {
                case POWER_RESPONSE_OK:
                case POWER_RESPONSE_SLEEP_OK:
                case POWER_RESPONSE_IGNORE:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// AnalyzeSettings
        /// 
        /// This method is called to handle a power suspend or sleep
        /// event.
        /// </summary>
        /// <param name="bLaunchWebCC">IN/OUT.  If the user does not want to shutdown
        /// The launch web CC flag will be turned on, which will pop up the web
        /// command center if possible (browser present).</param>
        /// <returns>One of the following:
        /// POWER_RESPONSE_DENY, 
        /// POWER_RESPONSE_OK, 
        /// POWER_RESPONSE_SLEEP_DENY, 
        /// POWER_RESPONSE_SLEEP_OK, 
        /// POWER_RESPONSE_ERROR, 
        /// POWER_RESPONSE_IGNORE </returns>
        private int AnalyzeSettings(ref bool bLaunchWebCC)
        {
            int iCount = 0;
            int iRunning = 0;

            try
            {
                // Restart or shutdown session.
                if (bShutDown)
                {
                    // The flag is overwritten with the decision, so it no longer marks a shutdown
                    // in progress.
                    bShutDown = QueryEndSession(ref bLaunchWebCC);                    
                    
                    if( bShutDown )
                    {
                        return POWER_RESPONSE_OK;
                    }
                    else
                    {
                        return POWER_RESPONSE_DENY; 
                    }
                }
                // Hibrnate/sleep session.
                else if (bSuspend)
                {
					// Sleep is denied only when the platform supports it, it is enabled and at
					// least one job is active.
					if(Settings.PowerSettings.IsPreventSleepSupported == true
						&& Settings.PowerSettings.PreventSleep == true
	                    && Utility.FindActiveJobs( ref iCount, ref iRunning ) > 0 )
                    {
						Utility.LogMessage(Verbose, "#log_sleep_deny");
                        return POWER_RESPONSE_SLEEP_DENY; 
                    }
                    
					Utility.LogMessage(Verbose, "#log_sleep_allowed"); 
                    return POWER_RESPONSE_SLEEP_OK;
                }         
            }
            catch (System.Exception /*e*/) 
            {
                // An exception gives ERROR, which sets no message result, so Windows proceeds as
                // normal.
                return POWER_RESPONSE_ERROR; 
            }

            //Default:
            return POWER_RESPONSE_IGNORE;
        }

        /// <summary>
        /// QueryEndSession
        /// 
        /// Handles a user's request for shutdown or restart.
        /// </summary>
        /// <param name="bLaunchWebCC">IN/OUT.  If the user does not want to shutdown
        /// The launch web CC flag will be turned on, which will pop up the web
        /// command center if possible (browser present).</param>
        /// <returns>true if the shutdown may go on, else false</returns>
        private bool QueryEndSession(ref bool bLaunchWebCC)
        {
            int res;
            int iCount;
            int iRunning;

            //If the user is logging off, no questions are asked.           
            if(bLogOff)
            {
                Utility.LogMessage(Verbose, "#log_user_logoff"); 
                return true; 
            }

            iCount = 0;
            iRunning = 0;

                        
            try
	        {
                Utility.LogMessage(Verbose, "#log_shut_down_request");
                res = Utility.FindActiveJobs( ref iCount, ref iRunning );				
                // The backup-before-shutdown offer appears only when no jobs are active.
                if(Settings.PowerSettings.IsAskBackupOnShutdownSupported == true
                    && Settings.PowerSettings.AskBackupOnShutdown
                    && res < 1)
                {
					string sTitle = Utility.GetString("#msgTitleShutDown");
					string sMessage = Utility.GetString("#msgAskBackupOnShutdown");
                    DialogResult res2 = Utility.ShowDialog ( sTitle, sMessage, System.Windows.Forms.MessageBoxButtons.YesNo );
                    if(res2 == DialogResult.Yes) 
                    {                       
                        Utility.LogMessage(Verbose, "#log_shut_down_denied");
                        // The caller is told to open the command center so the user can start a
                        // backup.
                        bLaunchWebCC = true;
                        return false;
                    }
                }

                // With prevention off, active jobs do not stop shutdown and are not stopped here.
                if( !this.Settings.PowerSettings.PreventShutdown )
                {
                    Utility.LogMessage(Verbose, "#log_shut_down_allowed"); 
				    return true;
                }

				if( res > 0 ) 
				{
                    if(Settings.PowerSettings.IsAskPreventShutdownSupported == true
                        && Settings.PowerSettings.AskPreventShutdown == true)
				    {
						string sTitle = Utility.GetString("#msgTitleShutDown");
                        // res is the active-job count from FindActiveJobs and fills the message's
                        // placeholder.
                        string sMessage = string.Format(Utility.GetString("#msgShutDownWithJobs"), res);
                        DialogResult res2 = Utility.ShowDialog(sTitle, sMessage, System.Windows.Forms.MessageBoxButtons.YesNo);
                       
                        if (res2 == DialogResult.No)
                        {
                            Utility.LogMessage(Verbose, "#log_shut_down_deny");
                            return false;
                        }
				    }
                    else if(Settings.PowerSettings.PreventShutdown)
                    {
                        Utility.LogMessage(Verbose, "#log_shut_down_deny");
                        return false;
                    }

                    Utility.LogMessage(Verbose, "#log_stop_backups"); 
					// Reached only when the user agreed to shut down; running backup processes are
					// stopped first.
					Utility.StopProcesses();
				}
				else 
				{
                    Utility.LogMessage(Verbose, "#log_shut_down_allowed"); 
				}
			}
			catch (System.Exception /*error*/) 
			{				
				// Any failure, including a failing dialog, refuses the shutdown.
				return false;
			}
			return true;

        }

        /// <summary>
        /// IsUserLoggedOn
        /// 
        /// Returns true if the current user session logged on.
        /// </summary>
        /// <returns></returns>
        private bool IsUserLoggedOn()
        {
            string sUserName = System.Windows.Forms.SystemInformation.UserName;
			if (sUserName != null && sUserName != "")
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
