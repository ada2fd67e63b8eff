using Maestro;
using System.Windows.Forms;

namespace Maestro.Handlers
{
    /// <summary>
    /// ScheduleHandler is derived from BaseHandler.
    /// 
    /// This handler waits for the agent's attention event.
    /// Once the event has been set, ScheduleHandler asks the user
    /// what to do with missed and failed backups.
    /// </summary>
    public class ScheduleHandler : BaseHandler
    {
        private int hAgentWantsAttention;

        public ScheduleHandler(Settings settings)
        {
            this.Settings = settings;
        }

        /// <summary>
        /// InitializeEvent
        /// 
        /// Overrides BaseHandler's method.
        /// 
        /// Creates the named event through which the agent asks for attention.
        /// </summary>
        /// <param name="verbose">true == ON; false == OFF</param>
        public override void InitializeEvent(NotificationHandler notification,
			BalloonHandler balloon, bool verbose)
        {
            string sEventName = string.Empty;
            try
            {
                base.InitializeEvent(notification, balloon, verbose);

                // Agent and tray must use the same name for the wait below to see the agent's
                // signal.
                sEventName = @"VV-BACKUP-MAESTRO-ATTENTION-7C485281-058A-4b9c-B329-2F72184A2BB7";

                System.OperatingSystem osInfo = System.Environment.OSVersion;
                // On NT 5 and later the Global\ prefix puts the event in the shared namespace, so
                // a service in another session can signal it.
                if ((osInfo.Platform == System.PlatformID.Win32NT) && (osInfo.Version.Major >= 5))
                {
                    sEventName = @"Global\" + sEventName;
                }
                // Manual-reset, initially unsignalled; it stays set until HandleSchedule resets
                // it.
                hAgentWantsAttention = TORTEVIO.Events.CreateEvent(0, true, false, sEventName);

            }
            catch (System.Exception /*e*/)
            {
                // On failure the handle stays 0 and the failure is only logged.
                string sMsg = Utility.GetString("#log_event_creation_failed");
                sMsg = string.Format(sMsg, sEventName);
                Utility.LogMessage(Verbose, sMsg);
            }
        }

        /// <summary>
        /// HandleSchedule
        /// 
        /// Handles an agent request once the agent has set the attention event.
        /// </summary>
        public void HandleSchedule()
        {
            try
            {
                int res;
                bool bAgentSaysToHandleEvents = true;

                //this is the way the Agent will wake up MAESTRO.
                //All we do is wait for the event from the agent to set (Meaning there's a missed job)
                if(hAgentWantsAttention != 0)
                {
                    bAgentSaysToHandleEvents = false;
                    // A zero timeout polls without blocking the caller; WAIT_OBJECT_0 means the
                    // event was signalled.
                    res = TORTEVIO.Events.WaitForSingleObject(hAgentWantsAttention, 0);
                    if(res == Const.WAIT_OBJECT_0)
                    {
                        bAgentSaysToHandleEvents = true;
                        // Reset right away so one signal leads to one prompt, not one per poll.
                        TORTEVIO.Events.ResetEvent(hAgentWantsAttention);
                    }
                }
                // Still true when the handle is 0, so with no event the agent is asked on every
                // call.
                if(bAgentSaysToHandleEvents)
                    HandleAgentRequest();
            }
            catch(System.Exception)
            {
            }

        }

        /// <summary>
        /// HandleAgentRequest
        /// 
        /// Handles an agent request for displaying a balloon or UI.
        /// </summary>
        /// <returns>RUN_MISSED_FAILED_JOBS if a missed or failed job is to be run;
        /// IGNORE_JOBS if no job is to be run;
        /// FAIL on failure.</returns>
        private int HandleAgentRequest()
        { 
            TORTEVIO.JobAction missedAction = TORTEVIO.JobAction.IGNORE_MISS_FAIL;
            TORTEVIO.JobAction failedAction = TORTEVIO.JobAction.IGNORE_MISS_FAIL;
            uint uiMissedCount = 0;
            uint uiFailedCount = 0;
            int hVsmp = 0;

            try
            {
                Utility.LogMessage(Verbose, "#log_agent_request");

                //Get MP handle                                                
                TORTEVIO.VSMPConnector.vv_createLocalVSMPConnector(ref hVsmp);

                //Ask number of missed jobs
				long res = TORTEVIO.VSMPConnector.vv_getMissFailJobs(hVsmp, ref uiMissedCount, ref uiFailedCount);

				// Only on success are the user asked and the answer sent back; otherwise both
				// actions stay at ignore.
				if (res == 0) { //NO_ERROR
                    #region missed jobs
                    
                    // When the setting is off, the missed jobs are reported with the default
                    // ignore action.
                    if (uiMissedCount > 0 && this.Settings.PowerSettings.AskRunMissedBackups)
				    {
                        string sMsg;
                        string sTitle;
                        // A count of exactly 1 uses the singular text, which takes no count
                        // argument.
                        if(uiMissedCount > 1)
				        {
					        sMsg = string.Format(Utility.GetString("#msgMissedScheduledBackups"), uiMissedCount);
					        sTitle = Utility.GetString("#msgTitleMissedBackups");
				        }
				        else
				        {
                            sMsg = string.Format(Utility.GetString("#msgMissedScheduledBackup")); // No other backups missed
					        sTitle = Utility.GetString("#msgTitleMissedBackup");
				        }

                        DialogResult res2 = Utility.ShowDialog(sTitle, sMsg, System.Windows.Forms.MessageBoxButtons.YesNo);

                        if (res2 == DialogResult.Yes) 
                        {
                            sMsg = string.Format(Utility.GetString("#log_handle_missed_jobs"), uiMissedCount);
                            Utility.LogMessage(Verbose, sMsg);
                            missedAction = TORTEVIO.JobAction.DO_MISS_FAIL; // run the backups
                        }
                        else 
                        {
                            sMsg = string.Format(Utility.GetString("#log_ignore_missed_jobs"), uiMissedCount);
                            Utility.LogMessage(Verbose, sMsg);
                            missedAction = TORTEVIO.JobAction.IGNORE_MISS_FAIL; // just remove them
                        }
				    }
                    #endregion

                    #region failed jobs

                    if (uiFailedCount > 0 && this.Settings.PowerSettings.AskRunFailedBackups ) 
				    {
					    string sMsg;
					    string sTitle;
					    if(uiFailedCount>1)
					    {
						    sMsg = string.Format(Utility.GetString("#msgFailedBackups"), uiFailedCount);
						    sTitle = Utility.GetString("#msgTitleFailedBackups");
					    }
					    else
					    {
						    sMsg = string.Format(Utility.GetString("#msgFailedBackup")); // No other backups Failed
						    sTitle = Utility.GetString("#msgTitleFailedBackup");
					    }

                        DialogResult res2 = Utility.ShowDialog(sTitle, sMsg, System.Windows.Forms.MessageBoxButtons.YesNo);

                        if (res2 == DialogResult.Yes) 
                        {
                            sMsg = string.Format(Utility.GetString("#log_handle_failed_jobs"), uiFailedCount);
                            Utility.LogMessage(Verbose, sMsg);
                            failedAction = TORTEVIO.JobAction.DO_MISS_FAIL; // run the backups
                        }
						else 
					    {
						    sMsg = string.Format(Utility.GetString("#log_ignore_failed_jobs"), uiFailedCount);
                            Utility.LogMessage(Verbose, sMsg);
                            failedAction = TORTEVIO.JobAction.IGNORE_MISS_FAIL; // just remove them
                        }
				    }

                    #endregion
                    
                    //Tell MAESTRO what to do about it (which might be reporting an error).
                    res = TORTEVIO.VSMPConnector.vv_doMissFailJobs(hVsmp, missedAction, failedAction);
                }

                // The result of the doMissFailJobs call does not affect this return value.
                if( failedAction == TORTEVIO.JobAction.DO_MISS_FAIL
                    || missedAction == TORTEVIO.JobAction.DO_MISS_FAIL)
                    return ReturnValues.RUN_MISSED_FAILED_JOBS;
                else
                    return ReturnValues.IGNORE_JOBS;
            }
			catch(System.Exception)
			{
                return ReturnValues.FAIL;
			}
			finally
			{
				// Runs on every path, including after an exception.
				TORTEVIO.VSMPConnector.vv_deleteVSMPConnector(hVsmp);
			}
        }
    }
}
