/*
 * Checks network reachability and reports it to listeners and the agent. InitializeEvent builds
 * the NetworkAdapter, so it must run before MonitorNetworkStatus; before that, the null adapter
 * throws, and the exception is caught and logged. Each MonitorNetworkStatus call stores the result
 * in the shared Settings.NetworkUp, logs it, raises the optional Notification callback with
 * CONNECTED or DISCONNECTED, and then calls UpdateAgent. UpdateAgent opens a local connector
 * handle, sets the network state through it, and deletes the handle.
 */
using System;

namespace Maestro.Handlers
{
    /// <summary>
    /// The NetworkHandler is derived from BaseHandler.
    /// 
    /// Checks continously for change in connection status.
    /// </summary>
    public class NetworkHandler : BaseHandler
    {
        private NetworkAdapter adapters;

        public NetworkHandler(Settings settings)
        {
            this.Settings = settings;
        }

        /// <summary>
        /// Initializes handler.
        /// </summary>
        /// <param name="verbose">true = verbose on; false = verbose off</param>
        public override void InitializeEvent(NotificationHandler notification, 
			BalloonHandler balloon, bool verbose)
        {
            base.InitializeEvent(notification, balloon, verbose);
            // The adapter is created here rather than in the constructor because it needs the
            // verbose flag, which only arrives with this call.
            adapters = new NetworkAdapter(verbose);                 
        }

        /// <summary>
        /// Checks network status.
        /// </summary>
        /// <remarks>Notifies Agent if network status changed.</remarks>
        public void MonitorNetworkStatus()
        {
            try
            {
                // Settings.NetworkUp is written before any callback runs, so a listener that reads
                // Settings inside its Notification handler sees the new value.
                this.Settings.NetworkUp = adapters.CheckNetworkStatus();

                if (this.Settings.NetworkUp)
                {
                    Utility.LogMessage(Verbose, Utility.GetString("#log_Network_Up"));
                    // The notification callback is optional; with no listener the status is still
                    // logged and still passed to the agent.
                    if (Notification != null)
                    {
                        Notification(NotificationStatus.CONNECTED);
                    }
                }
                else
                {
                    Utility.LogMessage(Verbose, Utility.GetString("#log_Network_Down"));
                    if (Notification != null)
                    {
                        Notification(NotificationStatus.DISCONNECTED);
                    }
                }
                // The agent is updated on every check, not only when the status changes.
                UpdateAgent(this.Settings.NetworkUp);
            }
            catch (Exception ex)
            {
                // Any exception from the check, the callback or the agent update is logged here
                // and not rethrown.
                string sMsg = string.Format(Utility.GetString("#log_exception_in_method"), "MonitorNetworkStatus()");
                Utility.LogMessage(Verbose, sMsg);
                Utility.LogMessage(Verbose, ex.ToString());
            }
        }

        /// <summary>
        /// Passes the network status to the agent.
        /// </summary>
        public void UpdateAgent(bool networkStatus)
        {          
            if (networkStatus)
            {
                Utility.LogMessage(Verbose, "#log_resume_scheduled_backups");
            }
            else
            {
                Utility.LogMessage(Verbose, "#log_suspend_scheduled_backups");
            }

            //call LibVsmp to set maestro's network status.
            int hVsmp = 0;
            try
            {
                // hVsmp starts at 0, so if creating the connector throws, the finally block
                // deletes handle 0.
                TORTEVIO.VSMPConnector.vv_createLocalVSMPConnector(ref hVsmp);

                // The return code is only logged, never checked, so a failed state change does not
                // raise an exception here.
                int ret = TORTEVIO.VSMPConnector.vv_setNetworkState(hVsmp, networkStatus ? (uint)NetworkState.NETWORK_UP : (uint)NetworkState.NETWORK_DOWN);
                string msg = string.Format(Utility.GetString("#log_network_state"), ret.ToString());
                Utility.LogMessage(Verbose, msg);
            }
            finally
            {
                // The handle is released in finally, so it is freed even when setting the state
                // throws.
                TORTEVIO.VSMPConnector.vv_deleteVSMPConnector(hVsmp);
            }
        }

    }
}
