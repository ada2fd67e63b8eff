/*
 * Agent creates one Connector and passes it to its configuration, task list, system info and
 * process list, so all four share one connection and its native handle. The configuration loads
 * lazily on first read, and the load result is kept in LastError. isWindowsAuthSupported briefly
 * switches the shared connection info to Windows authentication and pushes it to the connector. It
 * then probes the agent, checks its build version and restores the previous setting, so callers
 * see no lasting change.
 */
namespace TORTEVIO
{
	//===============================================================================
	// CVVAgent  
	//===============================================================================
	public class Agent : TORTEVIO.Base.IVersionable
	{
		/// <summary>
		/// Written only by the Configuration getter, so it reflects the most recent lazy load; it
		/// stays 0 until that happens.
		/// </summary>
		private int lastError;
		private readonly AgentConfiguration	pAgentConfiguration;
		private readonly Connector			pConnector;
		private TaskList			pTaskList;
		private SystemInfo			pSystemInfo;
		private ProcessList			pProcessList;

		public Agent()
		{
			// The connector must exist first because each object built below is constructed around
			// it.
			pConnector = new Connector(this);
			pAgentConfiguration = new AgentConfiguration(pConnector);
			pTaskList = new TaskList(pConnector);
			pSystemInfo = new SystemInfo(pConnector);
			pProcessList = new ProcessList(pConnector);
			lastError = 0;
		}
        
		public uint testConnection()
		{
			// The native result is cast to uint so it compares directly with the uint codes in
			// vverrors; VVERR_AUTHORIZE_FAILED is 0x80000002, which as an int would be
			// -2147483646.
			return (uint)VSMPConnector.vv_testConnection(pConnector.Handle);
		}

		//===============================================================================
		// get/setAgentConfiguration()
		//===============================================================================
		
        string pathSeparator = string.Empty;

		public AgentConfiguration Configuration
		{
			get
			{
				// Loads at most once per successful load; while IsLoaded stays false, every read
				// retries and overwrites lastError.
				if (pAgentConfiguration != null && !pAgentConfiguration.IsLoaded)
					lastError = pAgentConfiguration.load();

				return pAgentConfiguration;
			}
		}

        public int LastError
        {
            get { return lastError; }
        }

		//===============================================================================
		// get/setConnectionInfo()
		//===============================================================================
		public ConnectionInfo connectionInfo
		{
			get
			{
				return this.pConnector.theConnectionInfo;
			}
			set
			{
				this.pConnector.theConnectionInfo = value;
			}
		}

		//===============================================================================
		// isWindowsAuthSupported
		//===============================================================================
		public bool isWindowsAuthSupported
		{
			get
			{
				bool b = true;

				// Saved here so the caller's choice can be written back at the end of the getter.
				bool useWinAuth = connectionInfo.UseWindowsAuth;
				connectionInfo.UseWindowsAuth = true;

				// Ensure the connection knows the credentials not to use connection established for a different login
				connector.theConnectionInfo = connectionInfo;

				// The probe runs with Windows authentication forced on, so an authorization
				// failure means that mode is rejected.
				uint r = testConnection();
				if (r == vverrors.VVERR_AUTHORIZE_FAILED)
				{
					b = false;
				}
				else
				{
					BuildVersion v = this.getVersion();
					BuildVersion c = new BuildVersion(5, 3, 0);
					BuildVersion c2 = new BuildVersion(0, 0, 0);
					// A reported 0.0.0 skips the version check and leaves the result true.
					// Otherwise anything below 5.3.0 is rejected: 5.2.9 gives false, while 5.3.0
					// gives true.
					if (v != c2)
					{
						if (v < c)
							b = false;
					}
				}

				// Restored on every path that returns, because the getter has no early exit before
				// this point.
				connectionInfo.UseWindowsAuth = useWinAuth;

				// Ensure the connection knows the credentials not to use the windows authentication connection
				connector.theConnectionInfo = connectionInfo;
				return b;
			}
		}


		//===============================================================================
		// get/setTaskList()
		//===============================================================================
		public TaskList taskList
		{
			get
			{
				return pTaskList;
			}
		}

		public SystemInfo systemInfo
		{
			get
			{
				return pSystemInfo;
			}
		}

		//===============================================================================
		// get/setProcessList()
		//===============================================================================
		public ProcessList processList
		{
			get
			{
				return pProcessList;
			}
		}

		//===============================================================================
		// get/setConnector()
		//===============================================================================
		public Connector connector
		{
			get
			{
				return pConnector;
			}
		}

		//===============================================================================
		// isLocalAgent()
		//===============================================================================
		public bool IsLocalAgent
		{
			get
			{
				return pConnector.theConnectionInfo.IsLocalAgent;
			}
		}

		public BuildVersion getVersion()
		{
			return pConnector.getVersion();
		}
	}
}
