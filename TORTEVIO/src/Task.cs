/*
 * Task names one job bound to a connector. load takes its description from token 213 of a
 * RawDataProxy and strips one pair of surrounding double quotes. The description getter falls back
 * to the task name when no description is set. The last backup and restore JobStatus values are
 * set by callers, and isValidName defers to the native task-name check.
 */
using System;
using System.Xml.Serialization;
using Talvivel;

namespace TORTEVIO
{
	//===============================================================================
	// CVVTask  
	//===============================================================================
	public class Task
	{

		private string				  strTaskName;
		private string				  strFileName;
		private string				  strDescription;
		private Connector			  pConnector;
		private RawDataProxy		  pProxy;
		private JobStatus			  pLastBackupStatus;
		private JobStatus			  pLastRestoreStatus;

		private bool				  bLoaded;

		//===============================================================================
		// CVVTask()
		//===============================================================================
		public Task(string taskName, Connector theConnector)
		{
			initialize(taskName, theConnector);
		}

		public Task(string taskName, Connector theConnector, SystemInfo pSystemInfo)
		{
			initialize(taskName, theConnector);
		}

		/// <summary>
		/// Shared by both constructors, so each instance starts unloaded with only its name and
		/// connector set.
		/// </summary>
		private void initialize(string taskName, Connector theConnector)
		{
			pConnector = theConnector;
			strTaskName = taskName;
			bLoaded = false;
		}

		public string taskName
		{
			get
			{
				return strTaskName;
			}
			set
			{
				strTaskName = value;
			}
		}
		public string fileName
		{
			get
			{
				return strFileName;
			}
			set
			{
				strFileName = value;
			}
		}

		public string description
		{
			get
			{
				// An empty or null description reads as the task name, so callers always get a
				// display string when the name is set.
				if (strDescription == null || strDescription.Length == 0)
					return strTaskName;
				else
					return strDescription;
			}
			set
			{
				strDescription = value;
			}
		}

		public bool isLoaded
		{
			get
			{
				return bLoaded;
			}
		}

		public int load(RawDataProxy pData)
		{
			pProxy = pData;
			
			// getString may yield null, which is left as is; only non-null text is trimmed and
			// unquoted.
			strDescription = pProxy.getString(213);
			if (strDescription != null)
			{
				string strQuote = "\"";
				strDescription = strDescription.Trim();
				// Text like ` "Daily" ` becomes Daily. The length test stops a lone quote mark
				// from reaching Substring(1, -1), which would throw.
				if (strDescription.StartsWith(strQuote) && strDescription.EndsWith(strQuote) && strDescription.Length > 1)
				{
					strDescription = strDescription.Substring(1, strDescription.Length - 2);
				}
			}
			// Marked loaded and returns 0 on every path, whether or not token 213 was present.
			bLoaded = true;
			return 0;
		}

		//===============================================================================
		// isValidName()
		//===============================================================================
		public static bool isValidName(string str)
		{
			// Starts false, so the result stays false unless the native call sets it.
			bool pBool = false;
			VTaskDataProxy.vv_isValidTaskName(str, ref pBool);
			return pBool;
		}
		//===============================================================================
		// get/setLastBackupStatus()
		//===============================================================================
		public JobStatus lastBackupStatus
		{
			get
			{
				return pLastBackupStatus;
			}
			set
			{
				pLastBackupStatus = value;
			}
		}

		//===============================================================================
		// get/setLastRestoreStatus()
		//===============================================================================
		public JobStatus lastRestoreStatus
		{
			get
			{
				return pLastRestoreStatus;
			}
			set
			{
				pLastRestoreStatus = value;
			}
		}

		public void initValues()
		{
		}
	}
}
