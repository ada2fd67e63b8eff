/*
 * vverrors collects result codes in two families: small negative int codes, and uint codes with
 * the high bit set. PowerManagement holds power and shutdown backup settings. It maps each setting
 * to a numeric token read from and written to a RawDataProxy. load() reads the "Global.vvc" data
 * into a new proxy, while load(proxy) adopts an existing one. save writes the current values back
 * into whichever proxy was loaded last.
 */
using Talvivel;

namespace TORTEVIO
{
	/// <summary>
	/// Callers compare results against these constants. The uint codes need a uint or long
	/// comparison, because 0x80000002 read as an int is -2147483646.
	/// </summary>
	public class vverrors
	{
		public const int VVERR_OK = 0;
		public const int VVERR_ERROR = -1;
		/// <summary>
		/// ProcessList.loadWithProgress treats this code as ignorable when it combines progress
		/// results.
		/// </summary>
		public const int VVERR_FAILED = -2;
		public const int VVERR_NO_SCHEDULE_ENTRY = -3;
		public const int VVERR_AGENT_INCOMPATIBLE_LOWER  = -4;
		public const int VVERR_AGENT_INCOMPATIBLE_UPPER   = -5;
		public const int VVERR_AGENT_INCOMPATIBLE_OS   = -6;
		/// <summary>
		/// High-bit codes start here; Agent.testConnection casts its result to uint so these
		/// compare correctly.
		/// </summary>
		public const uint VVERR_CONNECT_FAILED = 0x80000001;
		public const uint VVERR_AUTHORIZE_FAILED = 0x80000002;
		public const uint VVERR_NOT_LOADED = 0x80000003;
		public const uint VVERR_NULL_ARGUMENT = 0x80000004;
		public const uint VVERR_VSMP_FAILED = 0x80000005;
		public const uint VVERR_FILELIST_FAILED = 0x80000006;
 		public const uint VVERR_NO_AGENTCONFIGURATION = 0x80000007;
		public const uint VVERR_FILELOAD_FAILED = 0x80000008;
		public const uint VVERR_ALREADY_REGISTERED = 0x80000009;
		/// <summary>
		/// The values jump from 0x80000009 to 0x80000010, so the codes are not contiguous and a new
		/// code must not reuse an existing value.
		/// </summary>
		public const uint VVERR_EMPTY_FILE = 0x80000010;
		public const uint VVERR_FILE_TOOBIG = 0x80000011;
		public const uint VVERR_FAILED_CREATEBUF = 0x80000012;
		public const uint VVERR_FILESAVE_FAILED = 0x80000013;
		public const uint VVERR_INDEX_OUTOFBOUNDS = 0x80000014;
		public const uint VVERR_NOMORE_VAULTS = 0x80000015;
		public const uint VVERR_REGISTRATION_FAILED = 0x80000016;
		public const uint VVERR_WRONG_VALUELIST = 0x80000017;
		public const uint VVERR_FILE_VERSION = 0x80000018;
		public const uint VVERR_NULL_HANDLE = 0x80000019;
		public const uint VVERR_NO_SCHEDULECONFIGURATION = 0x80000020;
		public const uint VVERR_FILE_EXISTS = 0x80000021;
		public const uint VVERR_FILE_NOT_EXISTS = 0x80000022;
		public const uint VVERR_JOB_MODIFIED = 0x80000023;
		public const uint VVERR_RESTOREJOB_NOTREADY = 0x80000024;
		public const uint VVERR_RESTOREJOB_NOTCONFIGURED = 0x80000025;
		public const uint VVERR_NO_VAULT_CONFIGURED = 0x80000026;
		public const uint VVERR_VAULT_SWITCHED = 0x80000027;
		public const uint VVERR_TASK_SOURCE_EMPTY = 0x80000028;
		public const uint VVERR_PROPAGATE_RUNNING = 0x80000029;
		public const uint VVERR_VVC_TOO_NEW = 0x80000030;
		public const uint VVERR_SYNTAX_ERROR = 0x80000031;
	}

	//===============================================================================
	// CVVPowerManagement
	//===============================================================================
	public class PowerManagement
	{
		private RawDataProxy				rawDataProxy;
		private uint						nDetectSeconds;
		private	bool						bRunMaestro;
		private	bool						bAskRunMissedBackups;
		private	bool						bAskRunFailedBackups;
		private	bool						bPreventSleep;
		private	bool						bPreventShutdown;
		private	bool						bAskPreventShutdown;
		private	bool						bAskBackupOnShutdown;

		/// <summary>
		/// Until a load runs, RunMaestro is true and every other setting is false or 0.
		/// </summary>
		public PowerManagement()
		{
			nDetectSeconds = 0;
			bRunMaestro = true;
			bAskRunMissedBackups = false;
			bAskRunFailedBackups = false;
			bPreventSleep = false;
			bPreventShutdown = false;
			bAskPreventShutdown = false;
			bAskBackupOnShutdown = false;
		}

		public int load(RawDataProxy dataProxy)
		{
			// Kept so a later save writes to this same proxy.
			rawDataProxy = dataProxy;

			// Load from the RawDataProxy
			loadTokens(rawDataProxy);

			return vverrors.VVERR_OK;
		}

		public int load()
		{
			RawDataProxy pDataProxy = new RawDataProxy();
			rawDataProxy = pDataProxy;

			// On a non-OK status the proxy is still replaced, but the settings keep their previous
			// values.
			int status = rawDataProxy.load("Global.vvc");
			if (status == vverrors.VVERR_OK)
				// Load from the RawDataProxy 
				loadTokens(rawDataProxy);

			return status;
		}

		/// <summary>
		/// Needs a prior load, because rawDataProxy is null until then. Always returns VVERR_OK,
		/// whatever the proxy does.
		/// </summary>
		public int save()
		{
			// Save to the RawDataProxy
			saveTokens(rawDataProxy);

			return vverrors.VVERR_OK;
		}

		// Load the parameters from the RawDataProxy.
		private	void loadTokens(RawDataProxy dataProxy)
		{
			// The numeric token is cast to uint without a check, so a stored -1 becomes
			// 4294967295. saveTokens casts back to int, which maps that value to -1 again.
			this.DetectSeconds = (uint)dataProxy.getNumeric(901);
			// RunMaestro alone uses a default of true, matching the constructor; the other flags
			// use plain getBool. Token ids 901–908 must stay identical between loadTokens and
			// saveTokens.
			this.RunMaestro = dataProxy.getBoolWithDefault(902, true);
			this.AskRunMissedBackups = dataProxy.getBool(903);
			this.AskRunFailedBackups = dataProxy.getBool(904);
			this.PreventSleep = dataProxy.getBool(905);
			this.PreventShutdown = dataProxy.getBool(906);
			this.AskPreventShutdown = dataProxy.getBool(907);
			this.AskBackupOnShutdown = dataProxy.getBool(908);
		}

		// Save the parameters to the RawDataProxy
		private	void saveTokens(RawDataProxy dataProxy)
		{
			dataProxy.setNumeric(901, (int)this.DetectSeconds);
			dataProxy.setBool(902, this.RunMaestro);
			dataProxy.setBool(903, this.AskRunMissedBackups);
			dataProxy.setBool(904, this.AskRunFailedBackups);
			dataProxy.setBool(905, this.PreventSleep);
			dataProxy.setBool(906, this.PreventShutdown);
			dataProxy.setBool(907, this.AskPreventShutdown);
			dataProxy.setBool(908, this.AskBackupOnShutdown);
		}

		public uint DetectSeconds
		{
			get
			{
				return nDetectSeconds;
			}
			set
			{
				nDetectSeconds = value;
			}
		}

		public bool RunMaestro
		{
			get
			{
				return bRunMaestro;
			}
			set
			{
				bRunMaestro = value;
			}
		}

		public bool AskRunMissedBackups
		{
			get
			{
				return bAskRunMissedBackups;
			}
			set
			{
				bAskRunMissedBackups = value;
			}
		}
        
		public bool AskRunFailedBackups
		{
			get
			{
				return bAskRunFailedBackups;
			}
			set
			{
				bAskRunFailedBackups = value;
			}
		}

		public bool PreventShutdown
		{
			get
			{
				return bPreventShutdown;
			}
			set
			{
				bPreventShutdown = value;
			}
		}

		public bool PreventSleep
		{
			get
			{
				return bPreventSleep;
			}
			set
			{
				bPreventSleep = value;
			}
		}

		/// <summary>
		/// Reports platform capability from Platform.Current, independent of the stored
		/// PreventSleep value.
		/// </summary>
		public bool IsPreventSleepSupported
		{
			get
			{
				return Platform.Current.CanPreventSleepOrHibernate;
			}
		}

		public bool AskPreventShutdown
		{
			get
			{
				return bAskPreventShutdown;
			}
			set
			{
				bAskPreventShutdown = value;
			}
		}

		public bool IsAskPreventShutdownSupported
		{
			get
			{
				return Platform.Current.CanPromptOnShutdown;
			}
		}

		public bool AskBackupOnShutdown
		{
			get
			{
				return bAskBackupOnShutdown;
			}
			set
			{
				bAskBackupOnShutdown = value;
			}
		}

		/// <summary>
		/// Uses the same platform capability as IsAskPreventShutdownSupported, so both options are
		/// supported or neither is.
		/// </summary>
		public bool IsAskBackupOnShutdownSupported
		{
			get
			{
				return Platform.Current.CanPromptOnShutdown;
			}
		}
	}
}
