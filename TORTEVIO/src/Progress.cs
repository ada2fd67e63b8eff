/*
 * Holds the latest status message of one agent process: set processId, then load asks the native
 * library for that process's message through the connector's handle, which opens the connection on
 * first use.
 */
using System;
using System.Text;

namespace TORTEVIO
{
	//===============================================================================
	// CVVProgress: the progress of one running process
	//===============================================================================
	public class Progress : ICloneable
	{
		private Connector	pConnector;
		private int			nProcessId;
		private string		strStatusMessage;

		public Progress(Connector theConnector)
		{
			pConnector = theConnector;
			nProcessId = 0;
			strStatusMessage = null;
		}

		public int processId
		{
			get
			{
				return nProcessId;
			}
			set
			{
				nProcessId = value;
			}
		}

		public string statusMessage
		{
			get
			{
				return strStatusMessage;
			}
		}

		/// <summary>
		/// VVERR_FAILED when the agent has no process of that id; the message is then kept.
		/// </summary>
		public int load()
		{
			// The buffer's capacity is passed as nSize so the native call knows how many
			// characters it may write.
			StringBuilder sMessage = new StringBuilder(1024);
			int status = VSMPConnector.vv_getProgress(pConnector.Handle, nProcessId, sMessage, sMessage.Capacity);
			if (status == vverrors.VVERR_OK)
				strStatusMessage = sMessage.ToString();
			return status;
		}

		public object Clone()
		{
			// The clone shares the same connector object, and with it the open handle; only the id
			// and message are copied.
			Progress destProgress = new Progress(pConnector);
			destProgress.nProcessId = nProcessId;
			destProgress.strStatusMessage = strStatusMessage;
			return destProgress;
		}
	}
}
