using System;
using System.IO;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TORTEVIO;
using Microsoft.Win32;
using System.Globalization;
using System.Threading;
using System.Diagnostics;

namespace Maestro
{
    /// <summary>
    /// Utility methods for the backup notification application.
    /// </summary>
    public class Utility
    {
        private static string logFile;
        private static object synch = new object();

        // The translatable messages file.
        private static ResourceManager rmMessages = new ResourceManager("Maestro.Resources.Messages",
                                    Assembly.GetExecutingAssembly());
        // The log messages file.
        private static ResourceManager rmLogMessages;

        // The status messages file.
        private static ResourceManager rmStatusMessages = new ResourceManager("Maestro.Resources.StatusMessages",
                                    Assembly.GetExecutingAssembly());

        #region kernel imports

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string sFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("Kernel32.dll")]
        public static extern bool SetProcessShutdownParameters(uint level, uint flags);

        #endregion

        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="str">The STR.</param>
        /// <returns>The string resource.</returns>
        public static string GetString(string str)
        {
            // Text starting with "#" is a resource ID. For example, "#log_launch_browser" looks up
            // log_launch_browser. Any other text is returned unchanged.
            if (str.StartsWith("#"))
            {
                return GetResourceString(str.Substring(1));
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// Gets the resource string for the given resource ID.
        /// </summary>
        /// <param name="ResourceID">The resource ID.</param>
        /// <returns>The resource string.</returns>
        public static string GetResourceString(string ResourceID)
        {
            // Throws if the ID is null or empty. A missing key gives null, not an error.
            return GetResourceManager(ResourceID).GetString(ResourceID);
        }

        /// <summary>
        /// Gets the resource manager. Determines which file the string is located in.
        /// </summary>
        /// <param name="resourceId">The resource id.</param>
        /// <returns>The resource manager which contains the string with the given id.</returns>
        private static ResourceManager GetResourceManager(string resourceId)
        {
            // The prefix of the ID picks the resource file: log_ selects LogMessages and status_
            // selects StatusMessages. All other IDs come from Messages.
            if (resourceId.StartsWith("log_"))
            {
                // LogMessages is created lazily without a lock. Two threads arriving at once can
                // each build a manager, and either one is fine.
                if (rmLogMessages == null)
                {
                    rmLogMessages = new ResourceManager("Maestro.Resources.LogMessages",
                                    Assembly.GetExecutingAssembly());
                }

                return rmLogMessages;
            }
            else if (resourceId.StartsWith("status_"))
            {
                return rmStatusMessages;
            }
            else
            {
                return rmMessages;
            }
        }

        /// <summary>
        /// Sets the UserInterface Culture Info.
        /// </summary>
        public static void SetUICultureInfo()
        {
            string userLocale = string.Empty;
            RegistryKey talviVelKey = Registry.LocalMachine.OpenSubKey(@"Software\TalviVel\InfoStage\Agent", false);
            if (talviVelKey != null)
            {
                userLocale = (string)talviVelKey.GetValue("AgentCulture");
                talviVelKey.Close();
            }

            // A missing or empty AgentCulture value keeps the system culture. An unknown culture
            // name makes the CultureInfo constructor throw.
            if (userLocale != null && userLocale != string.Empty)
            {
                CultureInfo cultureInfo = new CultureInfo(userLocale);
                // Only the calling thread is changed. Other threads keep their own cultures.
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Thread.CurrentThread.CurrentCulture = cultureInfo;
            }
        }

        /// <summary>
        /// Shows the Dialog.
        /// </summary>
        /// <param name="sTitle">The title.</param>
        /// <param name="sMessage">The message.</param>
        /// <param name="buttons">The buttons.</param>
        /// <returns>The result.</returns>
        public static DialogResult ShowDialog(string sTitle, string sMessage, MessageBoxButtons buttons)
        {
            DialogResult result;
            MessageBox dlgMsgBox;

            dlgMsgBox = new MessageBox(sTitle, sMessage, buttons);
            result = dlgMsgBox.ShowDialog();
            dlgMsgBox.Dispose();

            return result;
        }

        /// <summary>
        /// Creates the log.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public static void CreateLog(string fileName)
        {
            // Determine the default log file
            logFile = Application.StartupPath +
                "\\" + fileName;

            // The concatenation always yields a non-null string, so this check never fails.
            if (logFile != null)
            {
                if (!File.Exists(logFile))
                {
                    StreamWriter sw = File.CreateText(logFile);
                    sw.Close();
                }
                else
                {
                    StreamWriter sw = File.AppendText(logFile);
                    sw.WriteLine("");
                    sw.WriteLine("---------------------------------------");
                    sw.WriteLine("");
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="verbose">if set to <c>true</c> [verbose].</param>
        /// <param name="message">The message.</param>
        public static void LogMessage(Boolean verbose, string message)
        {
            // If verbose is on, only then we need to write to the log file
            if (verbose == true)
            {
                string s = GetString(message);
                // Example: 3 March at 14:05 is written as "Mar3 2:05". Only a 12-hour clock is
                // used and no year is included.
                string text = (DateTime.Now).ToString(Const.sDateFormat) + " " + s;

                // LogMessage requires CreateLog to have run first so that logFile is set. Writes
                // are not synchronized between threads.
                StreamWriter sw = File.AppendText(logFile);
                if (sw != null)
                {
                    sw.WriteLine(text);
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Finds the active jobs.
        /// </summary>
        /// <param name="backups">The backups.</param>
        /// <param name="restores">The restores.</param>
        /// <returns>The total count.</returns>
        public static int FindActiveJobs(ref int backups, ref int restores)
        {
            // In order to prevent multiple Maestro UI and multiple
            // exit of Maestro by user from starting another instance
            // of Maestro
            Monitor.Enter(synch);

            int totalCount = 0;
            long e;

            ConnectorLocal connector = new ConnectorLocal();
            try
            {
                // Get the agent process list
                backups = 0;
                restores = 0;
                TORTEVIO.ProcessList processList = new TORTEVIO.ProcessList(connector);
                e = processList.load();

                // A zero result from load means the process list was read. Any other code is
                // reported as -1.
                if (e == 0)
                {
                    if (processList.Count == 0)
                    {
                        Monitor.Exit(synch);
                        return totalCount;
                    }

                    // Go through the process list and look for "Launched" processes
                    for (int i = 0; i < processList.Count; i++)
                    {
                        // Progress is loaded for each process, although only the command and
                        // status are used below.
                        processList[i].progress.load();

                        if (processList[i].command == (int)OperationCodeFlags.VSMP_PROG_BACKUP)
                        {
                            // A job counts if it is launched or alive. Verify, synch and other
                            // operations are never counted.
                            if ((processList[i].status & (int)ProcessStatusFlags.VSMP_PROCMASK_LAUNCH) != 0
                                || (processList[i].status & (int)ProcessStatusFlags.VSMP_PROCMASK_ALIVE) != 0)
                            {
                                backups++;
                                totalCount++;
                            }
                        }
                        else if (processList[i].command == (int)OperationCodeFlags.VSMP_PROG_RESTORE)
                        {
                            if ((processList[i].status & (int)ProcessStatusFlags.VSMP_PROCMASK_LAUNCH) != 0
                                || (processList[i].status & (int)ProcessStatusFlags.VSMP_PROCMASK_ALIVE) != 0)
                            {
                                restores++;
                                totalCount++;
                            }
                        }
                    }
                }
                else
                {
                    Monitor.Exit(synch);
                    return -1;
                }
            }
            catch (Exception)
            {
                Monitor.Exit(synch);
                return -1;
            }
            finally
            {
                connector.deleteLocalConnector();
            }

            Monitor.Exit(synch);
            return totalCount;
        }

        /// <summary>
        /// Stop all the active jobs.
        /// </summary>
        /// <returns>OK once the jobs were asked to stop; FAIL when an exception ended it.</returns>
        public static int StopProcesses()
        {
            long e;

            ConnectorLocal connector = new ConnectorLocal();
            try
            {
                // Get the agent process list
                TORTEVIO.ProcessList processList = new TORTEVIO.ProcessList(connector);
                e = processList.load();

                if (e == 0 && processList.Count > 0)
                {
                    // Go through the process list and stop any "Launched" processes
                    for (int i = 0; i < processList.Count; i++)
                    {
                        if ((processList[i].status & (int)ProcessStatusFlags.VSMP_PROCMASK_ALIVE) != 0)
                        {
                            processList[i].stop();
                        }
                    }

                    // Reload the process list
                    e = processList.load();

                    // Are there still any "Launched processes"?
                    if (e == 0 && processList.Count > 0)
                    {
                        // Kill the process again
                        for (int i = 0; i < processList.Count; i++)
                        {
                            if ((processList[i].status & (int)ProcessStatusFlags.VSMP_PROCMASK_ALIVE) != 0)
                            {
                                processList[i].terminate();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return ReturnValues.FAIL;
            }
            finally
            {
                connector.deleteLocalConnector();
            }
            return ReturnValues.OK;
        }

        /// <summary>
        /// Gets the Agent's installed directory by querying Registry.
        /// </summary>
        /// <returns>The Agent's installed directory.</returns>
        public static string getAgentInstallDirectory()
        {
            // Returns null when the value is missing and empty when the key is missing. Callers
            // then build relative paths such as "\\Task\\BackupStatus.xml".
            string installDir = string.Empty;

            RegistryKey talviVelKey = Registry.LocalMachine.OpenSubKey(@"Software\TalviVel\InfoStage\Agent", false);
            if (talviVelKey != null)
            {
                installDir = (string)talviVelKey.GetValue("ClientDataDir");
                talviVelKey.Close();
            }
            return installDir;
        }

        public static void LaunchWebBrowser(String url)
        {
            // With no URL, nothing is launched and nothing is logged.
            if (url == null || url == string.Empty)
            {
                return;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = false;
                startInfo.FileName = "iexplore";
                startInfo.Arguments = url;
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception)
            {
                // The log_launch_browser text is a format string, and the URL is inserted as
                // placeholder 0.
                String message = Utility.GetString("#log_launch_browser");
                message = String.Format(message, url);
                Utility.LogMessage(Maestro.DlgMain.bVerbose, message);
            }
        }

        /// <summary>
        /// Converts a message for the tooltip into the expected format for the UI.
        /// Example of an awaited message for multiple lines format:
        /// InfoStage Backup
        /// Backup in progress (25% from 24MB/s).
        /// 
        /// The limit of the message is 63 characters but since the icon tray truncates
        /// the continuation line, the multiple lines limit is set to 60. Excluding
        /// the "...", it will be 57.
        /// </summary>
        /// <param name="message">The tooltip text message.</param>
        /// <param name="networkMessage">The network status message.</param>
        /// <param name="format">The tooltip format.</param>
        /// <returns>The converted message.</returns>
        public static String parseTooltipMessage(String product, String message, String networkMessage, TooltipFormat format)
        {
            StringBuilder buffer = new StringBuilder();

            // Add the tooltip message first since we would check if there is enough space
            // to add the network status message.
            buffer.Append(message);

            String headerMessage;

            // Check if trimming is necessary.
            if (buffer.Length < Const.maxTooltipLength)
            {
                // Check to see if the product name can be added
                headerMessage = product;

                // No need to append the new line if it is using single line format.
                if (format == TooltipFormat.MULTIPLE_LINES)
                {
                    // The header goes at the front of the text, so with a single-line format the
                    // product name runs directly into the message.
                    headerMessage += '\n';
                }

                // Only proceed if there is enough space to display the whole product name.
                if (buffer.Length + headerMessage.Length <= Const.maxTooltipLength)
                {
                    buffer.Insert(0, headerMessage);
                }
            }

            // Check to see if the status message can be appended.
            if (buffer.Length < Const.maxTooltipLength && !String.IsNullOrEmpty(networkMessage))
            {
                // New lines are necessary to separate the network status from 
                // the tooltop message.
                headerMessage = '\n' + networkMessage;

                // Only proceed if there is enough space to display the whole network status message.
                if (buffer.Length + headerMessage.Length <= Const.maxTooltipLength)
                {
                    buffer.Append(headerMessage);
                }
            }

            // Trim if the message is longer than the allowable length
            if (buffer.Length > Const.maxTooltipLength)
            {
                // 63 - 3 ("...") = 60
                int totalCharsToTrim = buffer.Length - 60;
                // Example: a text of 70 characters keeps its first 60 and gets "..." added, which
                // makes 63 in total.
                buffer.Remove(60, totalCharsToTrim);
                buffer.Append("...");
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Builds the status message display in the UI to contain
        /// both the product operation status and network connection status.
        /// </summary>
        /// <param name="message">The product operation status message.</param>
        /// <param name="networkMessage">The network connection status message.</param>
        /// <returns>The combined string of both statuses.</returns>
        public static String parseStatusMessage(String message, String networkMessage)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(message);

            // An empty network message is left out. A null one is not empty, so it adds a newline,
            // and AppendLine then adds another line ending.
            if (networkMessage != String.Empty)
            {
                builder.Append("\n");
                // AppendLine adds the environment newline, so the result ends with a line break.
                builder.AppendLine(networkMessage);
            }

            return builder.ToString();
        }
    }
}
