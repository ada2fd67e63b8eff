namespace Maestro.Handlers
{
    /// <summary>
    /// The BaseHandler is a base class for the different types of event handlers.
    /// It holds the verbose flag, the notification and balloon callbacks and the settings.
    /// </summary>
    public class BaseHandler
    {
        /// <summary>
        /// Set only by InitializeEvent or the Verbose setter; false until then, so nothing is
        /// logged before initialisation.
        /// </summary>
        private bool bVerbose;
        /// <summary>
        /// Either callback may be null; derived classes must check before invoking.
        /// </summary>
        private NotificationHandler notificationHandler;
        private BalloonHandler balloonHandler;
        /// <summary>
        /// Not set by InitializeEvent; derived constructors assign it before use.
        /// </summary>
        private Settings settings;


        /// <summary>
        /// BaseHandler Constructor.
        /// </summary>
        public BaseHandler(){}

        /// <summary>
        /// InitializeEvent
        /// 
        /// Base initialization method. Stores the verbose flag and the callbacks.
        /// </summary>
        /// <param name="verbose">true if verbose == ON.</param>
        public virtual void InitializeEvent(NotificationHandler notification, 
			BalloonHandler balloon, bool verbose)
        {
            // Overrides must call this base method or the flag and callbacks stay unset.
            bVerbose = verbose;
            notificationHandler = notification;
            balloonHandler = balloon;
        }

        /// <summary>
        /// EndEvent
        /// 
        /// Base Undo Initialization method of which all derived classes
        /// must be aware.
        /// </summary>
        public virtual void EndEvent(){}


        //
        // ACESSSORS
        // 
        
        /// <summary>
        /// Verbose is a property that tells BaseHandler and its derived classes
        /// if they should log messages or not.
        ///  true = OUTPUT
        ///  false = NO OUTPUT
        /// </summary>
        protected bool Verbose 
        {
            get{ return bVerbose; }
            set{ bVerbose = value;}
        }

        /// <summary>
        /// Notifies the listener of change of network status.
        /// </summary>
        protected NotificationHandler Notification 
        {
            get{ return notificationHandler; }
            set{ notificationHandler = value;}
        }

        /// <summary>
        /// Notifies the listener of change of job status.
        /// </summary>
        protected BalloonHandler Balloon 
        {
            get{ return balloonHandler; }
            set{ balloonHandler = value;}
        }

        /// <summary>
        /// Gets/Sets the settings.
        /// </summary>
        protected Settings Settings
        {
            get{return settings;}
            set{settings = value;}
        }
    }
}
