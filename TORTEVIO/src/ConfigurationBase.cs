namespace TORTEVIO
{
	/// <summary>
	/// What every configuration file shares: the build version it was written with.
	/// </summary>
	public class ConfigurationBase
	{
		private BuildVersion pBuildVersion;

		public int load(RawDataProxy pData)
		{
			pBuildVersion = new BuildVersion();
			return pBuildVersion.load(pData);
		}

		public BuildVersion buildVersion
		{
			get
			{
				return pBuildVersion;
			}
		}
	}
}
