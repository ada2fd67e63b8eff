/*
 * Reaches the agent on this machine without connection info; only open changes, so Handle still
 * opens lazily.
 */
namespace TORTEVIO
{
	//===============================================================================
	// CVVConnectorLocal: the agent on this machine
	//===============================================================================
	public class ConnectorLocal : Connector
	{
		public ConnectorLocal() : base(null)
		{
		}

		protected override int open()
		{
			int h = 0;
			VSMPConnector.vv_createLocalVSMPConnector(ref h);
			return h;
		}

		/// <summary>
		/// The next read of Handle reopens the connection.
		/// </summary>
		public void deleteLocalConnector()
		{
			close();
		}
	}
}
