/*
 * Fetches the system description of the agent behind a connector. load replaces the record with a
 * fresh one filled by the native call and returns that call's status.
 */
using System;

namespace TORTEVIO {
    [Serializable]
    public class SystemInfo {
        VV_SYSTEM_INFO pData;

        [NonSerialized]
        Connector m_Connector;


        public SystemInfo(Connector theConnector)
        {   
            m_Connector = theConnector;
        }

        public SystemInfo() { }

        public int load() {
            pData = new VV_SYSTEM_INFO();
            return VSMPConnector.vv_getSystemInfo(m_Connector.Handle,pData);
        }


        public VV_SYSTEM_INFO theSystemInfo {
            get {
                return pData;
            }
        }
    }

}
