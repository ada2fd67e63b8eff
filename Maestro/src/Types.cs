namespace Maestro
{
    /// <summary>
    /// Handler for notifications sent by the watcher thread
    /// </summary>
    public delegate void NotificationHandler(NotificationStatus status);

    /// <summary>
    /// Handler for balloon notifications sent by the watcher thread
    /// </summary>
    public delegate void BalloonHandler(BalloonStatus status);

    /// <summary>
    /// Notification types sent by the watcher thread
    /// </summary>
    public enum NotificationStatus
    {
        CONNECTED,
        DISCONNECTED,
        PROCESSES_RUNNING,
        PROCESSES_FINISHED,
        AGENT_READY,
        AGENT_CONNECTION_FAILED,
        BACKUP_COMPLETED,
        BACKUP_CANCELLED,
        BACKUP_FAILED,
        BACKUP_WITH_ERRORS,
        BACKUP_OVERDUE,
        RESTORE_COMPLETED,
        RESTORE_CANCELLED,
        RESTORE_FAILED,
        RESTORE_WITH_ERRORS,
        /// <summary>
        /// NONE means there is no notice to raise.
        /// </summary>
        NONE
    };

    /// <summary>
    /// Icon display status types
    /// </summary>
    public enum IconStatus
    {
        READY,
        NOT_READY,
        PROCESSES_RUNNING,
        NO_ICON
    };

    /// <summary>
    /// Balloon notification types sent by the watcher thread
    /// </summary>
    public enum BalloonStatus
    {
        PREVENT_SHUTDOWN,
        PROCESS_STARTED,
        BACKUP_COMPLETED,
        BACKUP_CANCELLED,
        BACKUP_FAILED,
        BACKUP_WITH_ERRORS,
        BACKUP_OVERDUE,
        RESTORE_COMPLETED,
        RESTORE_CANCELLED,
        RESTORE_FAILED,
        RESTORE_WITH_ERRORS
    };

    /// <summary>
    /// Records whether the last status came from the agent poll or from a process-completed event.
    /// </summary>
    public enum LastStatusLevel
    {
        AGENT,
        PROCESS_COMPLETED
    }

    /// <summary>
    /// Operation code.
    /// </summary>
    public enum OperationCodeFlags
    {
        VSMP_PROG_BACKUP = 0,
        VSMP_PROG_RESTORE = 1,
        VSMP_PROG_VERIFY = 2,
        VSMP_PROG_SYNCH = 3,
        VSMP_PROG_RECALL = 7,
        VSMP_PROG_MIGRATE = 9,
        VSMP_PROG_ANALYZE = 12,
        VSMP_PROG_MAPIVERIFY = 19
    }

    /// <summary>
    /// Bit masks tested against the status field of each process. A process can have several bits
    /// set at the same time.
    /// </summary>
    public enum ProcessStatusFlags
    {
        VSMP_PROCMASK_ALIVE = 1,
        VSMP_PROCMASK_OPERREQ = 2,
        VSMP_PROCMASK_LAUNCH = 16
    }

    /// <summary>
    /// Network state passed to the agent.
    /// </summary>
    public enum NetworkState
    {
        NETWORK_DOWN = 0,
        NETWORK_UP = 1
    }

    /// <summary>
    /// Format of the tooltip messages.
    /// </summary>
    public enum TooltipFormat
    {
        SINGLE_LINE,                 // <backup in progress - 50% complete>
        MULTIPLE_LINES               // <backup in progress
                                     //  - 50% complete>
    }
}
