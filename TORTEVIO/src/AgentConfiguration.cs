/*
 * Holds the agent-wide settings kept in the global configuration file, read and written through a
 * connector. load fills a raw data proxy from that file and passes the proxy to the proxy-based
 * load overload and to a PowerManagement object. It also copies tokens 802 and 803 into the two
 * auto-restart flags. save saves the power settings and then writes the same proxy back, but only
 * after a load has succeeded. The lower-case autoRestart properties also write to the proxy, while
 * the b-prefixed ones change only the fields.
 */
namespace TORTEVIO {
    public class AgentConfiguration : ConfigurationBase {
        internal int lastError;
       private Connector pConnector;
        private RawDataProxy pProxy;
        private bool pbLoaded;
        private bool pbAutoRestartMissed;
        private bool pbAutoRestartFailed;
       private PowerManagement pPowerManagement;
       
        public AgentConfiguration(Connector theConnector) {
            pConnector = theConnector;
            pbLoaded = false;
            // Both flags start as true until a successful load replaces them with the values from
            // the file.
            pbAutoRestartMissed = true;
            pbAutoRestartFailed = true;
            lastError = 0;
        }
                
        public int LastError {
            get { return lastError; }
        }

        public int load() {
             lastError = 0;
            // The new proxy is stored before its result is checked, so after a failed load the
            // write-through setters still reach it while pbLoaded keeps its earlier value.
            pProxy = new RawDataProxy();
            lastError = pProxy.load(pConnector, vvconsts.VV_GLOBAL_FILE);
            if (lastError != 0) {
                return lastError;                
            }
            load(pProxy);
            // These go through the field-only setters, so reading the values does not write them
            // straight back into the proxy.
            bAutoRestartMissed = pProxy.getBool(802);
            bAutoRestartFailed = pProxy.getBool(803);
            pPowerManagement = new PowerManagement();
            pPowerManagement.load(pProxy);
                                    
            pbLoaded = true;
            return 0;
        }

        /// <summary>
        /// Returns -1 when no load has succeeded, since there is then nothing loaded to write.
        /// </summary>
        public int save() {
            lastError = 0;
            if (pbLoaded) {
                // Power settings are saved first, then the proxy is written to the same global
                // file it was loaded from.
                PowerManagementSettings.save();
                lastError = pProxy.save(pConnector, vvconsts.VV_GLOBAL_FILE);
            }
            else {
                lastError = -1;
            }
            return lastError;
        }
                
        public bool bAutoRestartMissed {
            get {
              return pbAutoRestartMissed; 
            }
            set {
              pbAutoRestartMissed = value; 
            }
        }
                
        public bool isLoaded {
            get { return pbLoaded; }
        }
                
        public bool autoRestartMissed {
            get {
                return bAutoRestartMissed;
            }
            set {
                // Before any load, only the field changes, and the next load overwrites it with
                // the stored value.
                bAutoRestartMissed = value;
                if (pProxy != null) {
                    pProxy.setBool(802, bAutoRestartMissed);
                }
            }
        }
        
        public bool autoRestartFailed {
            get {
                return bAutoRestartFailed;
            }
            set {
                bAutoRestartFailed = value;
                if (pProxy != null) {
                    pProxy.setBool(803, bAutoRestartFailed);
                }
            }
        }

        public bool bAutoRestartFailed {
          get {
              return pbAutoRestartFailed;
          }
          set {
            pbAutoRestartFailed = value;
          }

        }
        
        
        public bool IsLoaded {
            get {
                return pbLoaded;
            }
        }

        public PowerManagement PowerManagementSettings 
        {
            get {
                return pPowerManagement;
            }
            set {
                pPowerManagement = value;
            }
        }
    }
}
