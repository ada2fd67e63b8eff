/*
 * JobStatus is an XML-serializable record of one backup or restore run: its result, time stamp,
 * size, error and warning counts, and log file. load deserializes one from a file. It returns null
 * when the file is missing, can't be opened or doesn't deserialize. The status mode has no public
 * property, so XmlSerializer neither writes nor reads it. A loaded object therefore keeps UNKNOWN
 * from the parameterless constructor.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace TORTEVIO
{
	[Serializable]
	public class JobStatus
	{
		private StatusMode		mType;
		private ResultType		mResult;
		private string			mDateTime;
		private long			mOriginalSize;
		private int				mErrors;
		private int				mWarnings;
		private string			mLogfile;

		/// <summary>
		/// Required by XmlSerializer, which builds instances through this constructor before
		/// filling properties; logFile is left null.
		/// </summary>
		public JobStatus()
		{
			mType = StatusMode.UNKNOWN;
			mResult = ResultType.UNKNOWN;
			mDateTime = String.Empty;
			mOriginalSize = 0;
			mErrors = 0;
			mWarnings = 0;
		}

		public JobStatus(StatusMode m)
		{
			mType = m;
			mResult = ResultType.UNKNOWN;
			mDateTime = String.Empty;
			mOriginalSize = 0;
			mErrors = 0;
			mWarnings = 0;
		}

		[XmlElement(Namespace = "urn:agent-management-data-structures", IsNullable = false)]
		public ResultType result
		{
			get
			{
				return mResult;
			}
			set
			{
				mResult = value;
			}
		}

		[XmlElement(Namespace = "urn:agent-management-data-structures", IsNullable = false)]
		public string dateTime
		{
			get
			{
				return mDateTime;
			}
			set
			{
				mDateTime = value;
			}
		}

		[XmlElement(Namespace = "urn:agent-management-data-structures", IsNullable = false)]
		public long originalSize
		{
			get
			{
				return mOriginalSize;
			}
			set
			{
				mOriginalSize = value;
			}
		}

		[XmlElement(Namespace = "urn:agent-management-data-structures", IsNullable = false)]
		public int errors
		{
			get
			{
				return mErrors;
			}
			set
			{
				mErrors = value;
			}
		}

		[XmlElement(Namespace = "urn:agent-management-data-structures", IsNullable = false)]
		public int warnings
		{
			get
			{
				return mWarnings;
			}
			set
			{
				mWarnings = value;
			}
		}

		[XmlElement(Namespace = "urn:agent-management-data-structures", IsNullable = false)]
		public string logFile
		{
			get
			{
				return mLogfile;
			}
			set
			{
				mLogfile = value;
			}
		}

		/// <summary>
		/// Trims and stores the trimmed text, then parses it. The default empty string, or any
		/// unparseable text, makes DateTime.Parse throw.
		/// </summary>
		public DateTime getDateTime()
		{
			mDateTime = mDateTime.Trim();
			return DateTime.Parse(mDateTime);
		}

		public static JobStatus load(string file)
		{
			JobStatus pStatus;
			System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer( typeof(JobStatus));

			if (File.Exists(file))
			{
				FileStream pStream = null;
				try
				{
					pStream = File.Open(file, FileMode.Open, FileAccess.Read);
				}
				catch
				{
					// Open failures, such as a locked file or denied access, return null instead
					// of throwing.
					return null;
				}

				try
				{
					pStatus = (JobStatus)serializer.Deserialize(pStream);
				}
				catch(Exception)
				{
					// Any deserialization error, including XML that doesn't match this type, is
					// turned into null.
					pStatus = null;
				}
				finally
				{
					// Runs whether or not deserialization succeeded, so the file handle is
					// released on both paths.
					pStream.Close();
				}
			}
			else
			{
				pStatus = null;
			}
			return pStatus;
		}

		public enum ResultType
		{
			COMPLETED,
			FAILED,
			CANCELLED,
			INCOMPLETE,
			NEVER_RUN,
			COMPLETED_WITH_ERRORS,
			COMPLETED_WITH_WARNINGS,
			OVERDUE,
			UNKNOWN
		}

		public enum StatusMode
		{
			BACKUP,
			RESTORE,
			UNKNOWN
		}
	}

		
}
