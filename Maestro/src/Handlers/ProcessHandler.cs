/*
 * Watches the local agent's process list on a background monitoring thread and turns each refresh
 * into tray status updates. InitializeEvent starts the thread and EndEvent stops it; every refresh
 * calls HandleProcesses, which asks Utility.FindActiveJobs for the active job count and the backup
 * and restore counts. A positive count reports jobs running, zero reports finished or ready, and a
 * negative count reports a failed agent connection. The flags and counters it keeps are exposed
 * through read-only properties, except AgentRunning, which can also be set.
 */
using TORTEVIO;

namespace Maestro.Handlers
{
    public class ProcessHandler : BaseHandler
    {
        #region Member variables

        private bool bAgentRunning;
        private bool bProcessesRunning = false;
        /// <summary>
        /// Cleared after the start balloon is shown and set again once the job count drops to zero,
        /// so the balloon appears at most once per busy period.
        /// </summary>
        private bool bShowBalloon;
        private int nBackups;
        private int nRestores;

        private TORTEVIO.ProcessList processList;
        private TORTEVIO.ConnectorLocal connector;

        #endregion Member variables

        public ProcessHandler()
        {
            bAgentRunning = true;
            bProcessesRunning = false;

            bShowBalloon = true;

            nBackups = 0;
            nRestores = 0;

            connector = new ConnectorLocal();
            processList = new ProcessList(connector);
            // The handler is subscribed here, before InitializeEvent starts the thread, so the
            // first refresh already reaches HandleProcesses.
            processList.OnProcessListRefreshed += HandleProcesses;
        }

        public override void InitializeEvent(NotificationHandler notification, BalloonHandler balloon, bool verbose)
        {
            base.InitializeEvent(notification, balloon, verbose);
            // The base call runs before the thread starts; HandleProcesses uses Notification and
            // Balloon on every refresh.
            processList.startMonitoringThread();
        }

        public override void EndEvent()
        {
            processList.stopMonitoringThread();
        }

        public void HandleProcesses()
        {
            Utility.SetUICultureInfo();

            int numActiveJobs = Utility.FindActiveJobs(ref nBackups, ref nRestores);
            if( numActiveJobs > 0 )
            {
                //Jobs are running
                bProcessesRunning = true;
                bAgentRunning = true;
                Notification.Invoke(Maestro.NotificationStatus.PROCESSES_RUNNING);

                //Show Balloon tooltip only when this is the 1st job that is running
                if (numActiveJobs == 1 && bShowBalloon)
                {
                    // Reached only when the count is exactly 1; if a busy period is first seen
                    // with 2 jobs, no balloon is shown for it.
                    Balloon.Invoke(BalloonStatus.PROCESS_STARTED);
                    bShowBalloon = false;

                }
            }
            else if (numActiveJobs == 0)
            {
                //If processes are no longer running
                if (bProcessesRunning)
                {
                    bProcessesRunning = false;
                    Notification.Invoke(Maestro.NotificationStatus.PROCESSES_FINISHED);
                }
                //If processes have never run
                else
                {
                    // Also reached on every idle refresh after PROCESSES_FINISHED, because that
                    // branch cleared bProcessesRunning.
                    Notification.Invoke(NotificationStatus.AGENT_READY);
                }
                bAgentRunning = true;
                bShowBalloon = true;
            }
            else
            {
                // Agent could not be reached
                Notification.Invoke(Maestro.NotificationStatus.AGENT_CONNECTION_FAILED);
                // Clearing this makes the next zero count report AGENT_READY rather than
                // PROCESSES_FINISHED.
                bProcessesRunning = false;
                bAgentRunning = false;
            }
        }

        public bool AgentRunning
        {
            get
            {
                return bAgentRunning;
            }
            set
            {
                bAgentRunning = value;
            }
        }

        public bool ProcessesRunning
        {
            get
            {
                return bProcessesRunning;
            }
        }

        public int Backups
        {
            get
            {
                // Holds whatever FindActiveJobs last wrote through its ref argument.
                return nBackups;
            }
        }

        public int Restores
        {
            get
            {
                return nRestores;
            }
        }


    }
}
