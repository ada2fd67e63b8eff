namespace Maestro
{
    using TORTEVIO;

    /// <summary>
    /// Specifies current maestro settings.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so callers can keep the reference
        /// from PowerSettings.
        /// </summary>
        private PowerManagement powerSettings;

        /// <summary>
        /// NetworkUp: Must not turn computer off if true.
        /// </summary>
        private bool bNetworkUp;

        /// <summary>
        /// Creates new settings with default values.
        /// </summary>
        public Settings()
        {
            // Defaults assume the network is up, so shutdown is held back until something sets
            // NetworkUp to false.
            this.powerSettings = new PowerManagement();
            this.bNetworkUp = true;
        }

        /// <summary>
        /// Returns Power Management settings.
        /// </summary>
        public PowerManagement PowerSettings
        {
            get
            {
                return this.powerSettings;
            }

        }




        /// <summary>
        /// Gets/sets NetworkUp state.
        /// </summary>
        public bool NetworkUp
        {
            get
            {
                return bNetworkUp;
            }
            set
            {
                bNetworkUp = value;
            }
        }
    }

}
