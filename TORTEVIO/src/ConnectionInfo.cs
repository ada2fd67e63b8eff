/*
 * Wraps an agent connection record and exposes each of its fields as a property, defaulting to
 * localhost on port 808 without Windows authentication. Clone builds a new record field by field,
 * so the copy and the original do not share one. IsLocalAgent decides from the host name alone
 * whether the agent is on this machine.
 */
using System;

namespace TORTEVIO {
    public class ConnectionInfo :ICloneable {
        VV_AGENT_CONNECTION_INFO m_Data;
        public ConnectionInfo()
        {
            m_Data = new VV_AGENT_CONNECTION_INFO();

            m_Data.strHostName = "localhost";
            m_Data.nPort = 808;
            m_Data.bUseWindowsAuth = false;
        }


        public object Clone()
        {
            // The default record from the constructor is replaced right away by a new one holding
            // this instance's six values.
            ConnectionInfo newCI = new ConnectionInfo();

            newCI.m_Data = new VV_AGENT_CONNECTION_INFO();
            newCI.m_Data.strUserName  = this.m_Data.strUserName;
            newCI.m_Data.strPassword  = this.m_Data.strPassword;
            newCI.m_Data.strHostName  = this.m_Data.strHostName;
            newCI.m_Data.strDomainName  = this.m_Data.strDomainName;
            newCI.m_Data.nPort        = this.m_Data.nPort; 
            newCI.m_Data.bUseWindowsAuth = this.m_Data.bUseWindowsAuth;
            return newCI;            
        }

        public string Password {
            get {
                return m_Data.strPassword;
            }
            set {
                m_Data.strPassword = value;
            }
        }
        
        public string DomainName {
            get {
                return m_Data.strDomainName;
            }
            set {
                m_Data.strDomainName = value;
            }
        }

        public string HostName {
            get {
                return m_Data.strHostName;
            }
            set {
                m_Data.strHostName = value;
            }
        }

        public int Port {
            get {
                return m_Data.nPort;
            }
            set {
                m_Data.nPort = value;
            }
        }
        
        public string UserName {
            get {
                return m_Data.strUserName;
            }
            set {
                m_Data.strUserName = value;
            }
        }
        
        public bool UseWindowsAuth {
            get {
                return m_Data.bUseWindowsAuth;
            }
            set {
                m_Data.bUseWindowsAuth = value;
            }
        }
        
        public VV_AGENT_CONNECTION_INFO Data {
            get {
                return m_Data;
            }
            set {
            }
        }

        public bool IsLocalAgent {
            get { 
                // The name check ignores case, so LOCALHOST counts, while the address must match
                // exactly. Other loopback forms such as ::1 return false, and a null host matches
                // neither.
                if(String.Compare(m_Data.strHostName,"localhost", true)==0
                   || m_Data.strHostName == "127.0.0.1")
                    return true;
                return false;
            }
        }
    }
}
