using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;



namespace Maestro
{
  /// <summary>
  /// Class to load and save settings
  /// </summary>
  [Serializable]
  public class State
  {
    /// <summary>
    /// the config filename
    /// </summary>
    private const string filename = "Maestro.cfg";

    /// <summary>
    /// Backup console main page URL
    /// </summary>
    [XmlElement(IsNullable = false)]
    public string BackupConsoleUrl;

    /// <summary>
    /// Backup console help page URL
    /// </summary>
    [XmlElement(IsNullable = false)]
    public string BackupConsoleHelpUrl;

    /// <summary>
    /// Timer interval settings
    /// </summary>
    [XmlElement(IsNullable = false)]
    public TimerOptions TimerIntervals = new TimerOptions();

    /// <summary>
    /// Default constructor
    /// </summary>
    public State()
    {
    }

    /// <summary>
    /// Loads settings from the application's startup folder.
    /// </summary>
    /// <returns>
    /// A State object.
    /// </returns>
    public static State load()
    {
      return load( Application.StartupPath);
    }

    /// <summary>
    /// Loads settings from the config file in the folder given by the path parameter.
    /// </summary>
    /// <param name="path">The folder that holds the config file.</param>
    /// <returns>A State object.</returns>
    public static State load(string path)
    {
      // Reads the same file name as Const.sConfigFile; both constants must change together.
      String strFileName = Path.Combine(path, filename);
      State state;
      XmlSerializer formatter = new XmlSerializer(typeof(State));

      // A missing file is not an error; callers always get a State, never null.
      if (File.Exists(strFileName) )
      {
        FileStream fs = null;
        try
        {
          // If file exists but cannot be opened, the access rights 
          // are missing. Return default settings.
          fs = File.Open(strFileName, FileMode.Open, FileAccess.Read);
        }
        catch 
        {
          // Returning here skips the finally below, which matters because fs would still be null
          // and Close would throw.
          return new State();
        }

        try
        {
          XmlReaderSettings readerSettings = new XmlReaderSettings();
          // DTDs are refused and no resolver is set, so the file cannot pull in external entities
          // or expand entity definitions.
          readerSettings.DtdProcessing = DtdProcessing.Prohibit;
          readerSettings.XmlResolver = null;
          using (XmlReader reader = XmlReader.Create(fs, readerSettings))
          {
            // Elements absent from the file keep their field initialisers, so an older file
            // without TimerIntervals still gets the default intervals.
            state = (State)formatter.Deserialize(reader);
          }
        }
        catch
        {
          // cannot deserialize
          state = new State();
        }
        finally
        {
          // Runs after a successful or failed parse; fs is not null here because the open above
          // returned early on failure.
          fs.Close();
        }
      }
      else
      {
        // no file exists
        state = new State();
      }

      return state;
    }

    /// <summary>
    /// Saves settings to the application's startup folder.
    /// </summary>
    public static void save( State state)
    {
      // Writes beside the executable, so saving fails with an exception where that folder is not
      // writable; load, in contrast, swallows such errors.
      State.save(state, Application.StartupPath);
    }

    /// <summary>
    /// Saves the settings to the config file in the folder given by the path parameter.
    /// </summary>
    public static void save(State state, string path)
    {
      String strFileName = Path.Combine(path, filename);
      FileStream fs = null;
      XmlSerializer formatter = new XmlSerializer(typeof(State));

      // FileMode.Create truncates an existing file before serialising, so a failure inside
      // Serialize leaves a partial or empty file, which the next load then treats as unreadable
      // and replaces with defaults.
      fs = File.Open(strFileName, FileMode.Create, FileAccess.Write);
      try
      {
        formatter.Serialize(fs, state);
      }
      finally
      {
        fs.Close();
      }

    }
  }

    /// <summary>
    /// Public fields are serialised as child elements of TimerIntervals; values are in
    /// milliseconds, e.g. 5000 is five seconds.
    /// </summary>
    [Serializable]
    public class TimerOptions
    {
        /// <summary>
        /// time between agent request processor updates
        /// </summary>
        public int AgentRequestInterval = 5000;

        /// <summary>
        /// total time for which agent requests are guaranteed 
        /// not to be missed
        /// </summary>
        public int ProcessInterval = 30000;

        /// <summary>
        /// time between backup status processor updates
        /// </summary>
        public int BackupStatusInterval = 30000;

    }

    /// <summary>
    /// Codes are distinct integers from -1 to 17; callers compare against them, so existing values
    /// must not be renumbered.
    /// </summary>
    public class ReturnValues
    {
        /// <summary>
        /// Internal Error Code
        /// </summary>
        public const int ERROR = -1;   
        /// <summary>
        /// Done and Failed. (Operation did not go well)
        /// </summary>
        public const int FAIL = 0;
        /// <summary>
        /// Done and ready. (Operation went well)
        /// </summary>
        public const int OK = 1;
        /// <summary>
        /// Network drive Or ping failed
        /// </summary>
        public const int NETWORK_DOWN = 2;
        /// <summary>
        /// Network drive OR Ping successfull
        /// </summary>
        public const int NETWORK_UP = 3;
        /// <summary>
        /// Shut down allowed
        /// </summary>
        public const int SHUT_DOWN = 4;
        /// <summary>
        /// No shut down allow - stop all timers.
        /// </summary>
        public const int SHUT_DOWN_DENY = 5;
        /// <summary>
        /// Suspend allowed
        /// </summary>
        public const int SUSPEND = 6;
        /// <summary>
        /// Suspend denied
        /// </summary>
        public const int SUSPEND_DENY = 7;
        /// <summary>
        /// Agent will run missed and failed jobs after being suspended
        /// </summary>
        public const int RUN_MISSED_FAILED_JOBS = 8;
        /// <summary>
        /// Agent will ignore missed and failed jobs after being suspended
        /// </summary>
        public const int IGNORE_JOBS = 9;
        /// <summary>
        /// NDIS connection made
        /// </summary>
        public const int NDIS_CONNECTED = 10;
        /// <summary>
        /// NDIS connection lost
        /// </summary>
        public const int NDIS_DISCONNECTED = 11;
        /// <summary>
        /// SENS Connected
        /// </summary>
        public const int SENS_CONNECTED = 12;
        /// <summary>
        /// SENS Disconnected
        /// </summary>
        public const int SENS_DISCONNECTED = 13;
        /// <summary>
        /// SENS Registered
        /// </summary>
        public const int SENS_REGISTERED = 14;
        /// <summary>
        /// SENS Not Registered
        /// </summary>
        public const int SENS_NOT_REGISTERED = 15;
        /// <summary>
        /// SENS Subscription Removal Successful
        /// </summary>
        public const int SENS_SUBSCRIPTION_REMOVED = 16;
        /// <summary>
        /// SENS Subscription Removal Not Successful
        /// </summary>
        public const int SENS_SUBSCRIPTION_NOT_REMOVED = 17;
    }
}
