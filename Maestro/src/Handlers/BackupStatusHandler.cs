using System;
using TORTEVIO;

namespace Maestro.Handlers
{
    /// <summary>
    /// Polls the agent for each task's last backup and restore results and raises balloons and
    /// notices for them. Status, StatusLevel and JobName hold the outcome of the latest pass.
    /// </summary>
    public class BackupStatusHandler : BaseHandler
    {
        private TaskList taskList;
        private ConnectorLocal connector;

        private JobStatus.ResultType status;
        private LastStatusLevel statusLevel;
        private String jobName;

        /// <summary>
        /// The status starts as COMPLETED, so Status reads as a clean result until a pass changes
        /// it.
        /// </summary>
        public BackupStatusHandler()
        {
            connector = new ConnectorLocal();
            status = JobStatus.ResultType.COMPLETED;
        }

        /// <summary>
        /// Initializes the handle event of this backup status handler.
        /// </summary>
        /// <param name="notification">The method to handle notification event</param>
        /// <param name="balloon">The balloon event to handle balloon event</param>
        /// <param name="verbose">Verbose flag for logging</param>
        public override void InitializeEvent(NotificationHandler notification, BalloonHandler balloon, Boolean verbose)
        {
            base.InitializeEvent(notification, balloon, verbose);
        }

        /// <summary>
        /// Determines last backup status for each task and sends appropiate
        /// balloon messages, used by the watcher thread.
        /// 
        /// Note: This method should always be called from a background
        /// thread to avoid blocking the user interface thread
        /// </summary>
        public void HandleAgentStatus()
        {
            // Any exception is written to the log only when verbose logging is on. The watcher
            // thread never sees it.
            try
            {
                // The connector is set once in the constructor and never cleared, so this return
                // guards only against that assumption failing.
                if (connector == null)
                {
                    return;
                }

                // If we have never connected, try connecting again
                if (taskList == null)
                {
                    // The task list is built once, after the agent version is known. A failed
                    // version lookup leaves taskList null, so the next call tries the full
                    // connection again.
                    SystemInfo systemInfo = new SystemInfo(connector);
                    systemInfo.load();
                    BuildVersion buildVersion = null;
                    try
                    {
                        buildVersion = new BuildVersion(systemInfo.theSystemInfo.strAgentVersion);
                    }
                    catch (Exception)
                    {
                        // An unreadable agent version ends this pass quietly. No notice is raised
                        // and no exception is logged.
                        return;
                    }

                    // Cannot determine build version, cannot proceed
                    if (buildVersion == null)
                    {
                        return;
                    }

                    connector.Version = buildVersion;
                    taskList = new TaskList(connector);
                }

                // Now load the task list from the agent
                int state = taskList.load(true);
                // Only a zero result from load counts as success. Any other value leaves the
                // previous status and level in place.
                if (state == 0)
                {
                    statusLevel = LastStatusLevel.AGENT;
                    // Status is reset on every pass, so a warning or overdue from an earlier pass
                    // does not carry over.
                    status = JobStatus.ResultType.COMPLETED;

                    // Get the install directory from registry
                    String installDirectory = Utility.getAgentInstallDirectory();

                    // Go through each task and look for the last backup status
                    for (int i = 0; i < taskList.Count; i++)
                    {
                        Task task = taskList[i];
                        // This value is replaced at once by the status file read from the install
                        // directory. The file on disk takes priority over the task list.
                        JobStatus jobStatus = task.lastBackupStatus;

                        // Example: with install directory C:\Data and task Daily, the path is
                        // C:\Data\Daily\BackupStatus.xml.
                        String path = installDirectory + "\\" + task.taskName + "\\BackupStatus.xml";
                        jobStatus = JobStatus.load(path);

                        // If we have some last status, check how far in the past was
                        // the last backup
                        if (jobStatus != null)
                        {
                            // Precedence across tasks: FAILED stops at once, CANCELLED outranks
                            // every later result, and COMPLETED_WITH_ERRORS stops the overdue check. Any other
                            // result falls through to the age test.
                            switch (jobStatus.result)
                            {
                                case JobStatus.ResultType.FAILED:
                                    status = JobStatus.ResultType.FAILED;
                                    Balloon(BalloonStatus.BACKUP_FAILED);
                                    Notification(NotificationStatus.BACKUP_FAILED);
                                    // The first failed task ends the scan. Later tasks are not
                                    // checked, and the summary below does not run.
                                    return;

                                case JobStatus.ResultType.CANCELLED:
                                    status = JobStatus.ResultType.CANCELLED;
                                    // Once a cancel is seen, later tasks skip the age test too.
                                    // The cancel notice wins unless a later task fails.
                                    continue;

                                case JobStatus.ResultType.COMPLETED:
                                    // A completed task does not replace an earlier cancel.
                                    if (status == JobStatus.ResultType.CANCELLED)
                                    {
                                        continue;
                                    }

                                    if (jobStatus.errors > 0)
                                    {
                                        status = JobStatus.ResultType.COMPLETED_WITH_ERRORS;
                                    }

                                    break;
                            }

                            // The age test also runs for a task with a cancelled status that falls
                            // through here. It can turn an earlier OVERDUE into a later state, but
                            // COMPLETED_WITH_ERRORS is kept.
                            if (status != JobStatus.ResultType.COMPLETED_WITH_ERRORS)
                            {
                                DateTime backupTime = jobStatus.getDateTime();
                                DateTime now = DateTime.Now;
                                TimeSpan difference = now.Subtract(backupTime);

                                // Days is the whole-day part of the span. So 7 days and 23 hours
                                // is not overdue, and 8 days is.
                                if (difference.Days > 7)
                                {
                                    status = JobStatus.ResultType.OVERDUE;
                                }
                            }
                        }
                    }

                    // These branches decide which single notice the pass raises. If nothing is
                    // wrong, only AGENT_READY is sent, with no balloon.
                    if (status == JobStatus.ResultType.COMPLETED_WITH_ERRORS)
                    {
                        Balloon(BalloonStatus.BACKUP_WITH_ERRORS);
                        Notification(NotificationStatus.BACKUP_WITH_ERRORS);
                    }
                    else if (status == JobStatus.ResultType.OVERDUE)
                    {
                        Balloon(BalloonStatus.BACKUP_OVERDUE);
                        Notification(NotificationStatus.BACKUP_OVERDUE);
                    }
                    else if (status == JobStatus.ResultType.CANCELLED)
                    {
                        Balloon(BalloonStatus.BACKUP_CANCELLED);
                        Notification(NotificationStatus.BACKUP_CANCELLED);
                    }
                    else
                    {
                        Notification(NotificationStatus.AGENT_READY);
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogMessage(Verbose, e.ToString());
            }
        }

        /// <summary>
        /// Determines last process status and sends appropiate
        /// balloon messages, used by the process completed event
        /// 
        /// Note: This method should always be called from a background
        /// thread to avoid blocking the user interface thread
        /// </summary>
        public void HandleProcessStatus()
        {
            // Same connection and logging rules as HandleAgentStatus. Here only the newest backup
            // or restore result across all tasks is reported.
            try
            {
                if (connector == null)
                {
                    return;
                }

                // If we have never connected, try connecting again
                if (taskList == null)
                {
                    SystemInfo systemInfo = new SystemInfo(connector);
                    systemInfo.load();
                    BuildVersion buildVersion = null;
                    try
                    {
                        buildVersion = new BuildVersion(systemInfo.theSystemInfo.strAgentVersion);
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Cannot determine build version, cannot proceed
                    if (buildVersion == null)
                    {
                        return;
                    }

                    connector.Version = buildVersion;
                    taskList = new TaskList(connector);
                }

                // Now load the task list from the agent
                int state = taskList.load(true);
                if (state == 0)
                {
                    statusLevel = LastStatusLevel.PROCESS_COMPLETED;
                    status = JobStatus.ResultType.COMPLETED;

                    // Get the install directory from registry
                    String installDirectory = Utility.getAgentInstallDirectory();
                    // The newest status seen so far. It stays null when no task has a status file,
                    // and then no notice is raised.
                    JobStatus lastStatus = null;
                    Boolean isBackup = true;

                    // Go through each task and look for the last process status
                    for (int i = 0; i < taskList.Count; i++)
                    {
                        Task task = taskList[i];
                        JobStatus backupStatus = task.lastBackupStatus;
                        JobStatus restoreStatus = task.lastRestoreStatus;

                        // Try loading from the agent directly first
                        String path = installDirectory + "\\" + task.taskName + "\\BackupStatus.xml";
                        // Both files are read from disk, which replaces the task list values
                        // above.
                        backupStatus = JobStatus.load(path);
                        path = installDirectory + "\\" + task.taskName + "\\RestoreStatus.xml";
                        restoreStatus = JobStatus.load(path);
                        if (backupStatus != null || restoreStatus != null)
                        {
                            if (backupStatus != null)
                            {
                                // A result replaces the current one only if it is strictly newer.
                                // On equal times the earlier task wins, and within one task the
                                // backup wins over the restore.
                                if (lastStatus == null 
                                    || DateTime.Compare(lastStatus.getDateTime(), 
                                        backupStatus.getDateTime()) < 0)
                                {
                                    lastStatus = backupStatus;
                                    // JobName is set only when a newer result is found. If no task
                                    // has a status, the name from the last pass is kept.
                                    jobName = task.taskName;
                                    isBackup = true;
                                }
                            }

                            if (restoreStatus != null)
                            {
                                if (lastStatus == null
                                    || DateTime.Compare(lastStatus.getDateTime(),
                                        restoreStatus.getDateTime()) < 0)
                                {
                                    lastStatus = restoreStatus;
                                    jobName = task.taskName;
                                    isBackup = false;
                                }
                            }
                        }
                    }

                    // isBackup tells which kind of job the newest status came from, so the notice
                    // names a backup or a restore.
                    sendProcessStatusNotification(lastStatus, isBackup);
                }
            }
            catch (Exception e)
            {
                Utility.LogMessage(Verbose, e.ToString());
            }
        }

        /// <summary>
        /// Raises exactly one balloon and one notice for the given status. Results other than
        /// FAILED, CANCELLED and COMPLETED are reported as completed.
        /// </summary>
        private void sendProcessStatusNotification(JobStatus jobStatus, Boolean isBackup)
        {
            if (jobStatus == null)
            {
                return;
            }

            switch (jobStatus.result)
            {
                case JobStatus.ResultType.FAILED:
                    status = JobStatus.ResultType.FAILED;
                    if (isBackup)
                    {
                        Balloon(BalloonStatus.BACKUP_FAILED);
                        Notification(NotificationStatus.BACKUP_FAILED);
                    }
                    else
                    {
                        Balloon(BalloonStatus.RESTORE_FAILED);
                        Notification(NotificationStatus.RESTORE_FAILED);
                    }
                    return;

                case JobStatus.ResultType.CANCELLED:
                    status = JobStatus.ResultType.CANCELLED;
                    if (isBackup)
                    {
                        Balloon(BalloonStatus.BACKUP_CANCELLED);
                        Notification(NotificationStatus.BACKUP_CANCELLED);
                    }
                    else
                    {
                        Balloon(BalloonStatus.RESTORE_CANCELLED);
                        Notification(NotificationStatus.RESTORE_CANCELLED);
                    }
                    return;

                case JobStatus.ResultType.COMPLETED:
                    if (jobStatus.errors > 0)
                    {
                        status = JobStatus.ResultType.COMPLETED_WITH_ERRORS;
                    }
                    break;
            }

            // Status was reset to COMPLETED by the caller, so COMPLETED_WITH_ERRORS here can only come from
            // errors in this completed job.
            if (status == JobStatus.ResultType.COMPLETED_WITH_ERRORS)
            {
                if (isBackup)
                {
                    Balloon(BalloonStatus.BACKUP_WITH_ERRORS);
                    Notification(NotificationStatus.BACKUP_WITH_ERRORS);
                }
                else
                {
                    Balloon(BalloonStatus.RESTORE_WITH_ERRORS);
                    Notification(NotificationStatus.RESTORE_WITH_ERRORS);
                }
            }
            else
            {
                if (isBackup)
                {
                    Balloon(BalloonStatus.BACKUP_COMPLETED);
                    Notification(NotificationStatus.BACKUP_COMPLETED);
                }
                else
                {
                    Balloon(BalloonStatus.RESTORE_COMPLETED);
                    Notification(NotificationStatus.RESTORE_COMPLETED);
                }
            }
        }

        /// <summary>
        /// The result of the latest pass. After HandleAgentStatus it can also be OVERDUE.
        /// </summary>
        public JobStatus.ResultType Status
        {
            get { return status; }
        }

        /// <summary>
        /// Tells which method set Status last: the periodic agent check or the process-completed
        /// event.
        /// </summary>
        public LastStatusLevel StatusLevel
        {
            get { return statusLevel; }
        }

        public String JobName
        {
            get { return jobName; }
        }
    }
}
