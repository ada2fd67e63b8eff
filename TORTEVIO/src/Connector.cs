using System;

namespace TORTEVIO
{
	//===============================================================================
	// CVVConnector
	//===============================================================================
	public class Connector
	{
		private Agent				pAgent;
		private ConnectionInfo		pConnectionInfo;
		private BuildVersion		pVersion;
		protected int				hVSMP;

		public Connector(Agent theAgent)
		{
			pAgent = theAgent;
			hVSMP = 0;
		}

		/// <summary>
		/// Setting new connection info closes an open handle, so the next use connects with the
		/// new credentials.
		/// </summary>
		public ConnectionInfo theConnectionInfo
		{
			get
			{
				if (pConnectionInfo == null)
					pConnectionInfo = new ConnectionInfo();
				return pConnectionInfo;
			}
			set
			{
				close();
				pConnectionInfo = value;
			}
		}

		/// <summary>
		/// Opened on first use; stays 0 while the agent cannot be reached, so a later use retries.
		/// </summary>
		public int Handle
		{
			get
			{
				if (hVSMP == 0)
					hVSMP = open();
				return hVSMP;
			}
		}

		protected virtual int open()
		{
			int h = 0;
			VV_AGENT_CONNECTION_INFO info = theConnectionInfo.Data;
			VSMPConnector.vv_createVSMPConnector(ref h, ref info);
			return h;
		}

		protected void close()
		{
			if (hVSMP != 0)
				VSMPConnector.vv_deleteVSMPConnector(hVSMP);
			hVSMP = 0;
		}

		public BuildVersion Version
		{
			get
			{
				return pVersion;
			}
			set
			{
				pVersion = value;
			}
		}

		/// <summary>
		/// The version set on this connector, else the agent's own; 0.0.0 when neither is known.
		/// </summary>
		public BuildVersion getVersion()
		{
			if (pVersion != null)
				return pVersion;

			try
			{
				SystemInfo pSystemInfo = new SystemInfo(this);
				if (pSystemInfo.load() == vverrors.VVERR_OK)
					return new BuildVersion(pSystemInfo.theSystemInfo.strAgentVersion);
			}
			catch (Exception exc)
			{
				Logger.Write(exc);
			}
			return new BuildVersion(0, 0, 0);
		}
	}
}
