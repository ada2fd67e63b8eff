/*
 * Exercises the tray program end to end against an agent driven through the StandInAgent script,
 * both in-process and as a separate Maestro.exe process. Some tests build a MaestroHost around the
 * main dialog and read its private fields by name. Others call the handlers directly and record
 * each notification and balloon they raise in lists. Every test begins with StandInAgent.Setup,
 * because all of them share one agent directory and one browser log. MaestroHost.Answering answers
 * message boxes with a fixed result and returns their texts, so prompts can be checked without a
 * user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Maestro;
using Maestro.Handlers;
using Microsoft.Win32;
using TORTEVIO;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tests run one at a time, as the assembly attribute in StandInAgent.cs turns off parallel
	/// runs; they share files, environment variables, the registry and the static configuration set
	/// by MaestroHost.Configure.
	/// </summary>
	public class MaestroTests
	{
		const string url = "http://localhost/backup-console";
		const string helpUrl = "http://localhost/backup-console/help";

		/// <summary>
		/// Polls up to 400 times at 50 ms, about 20 seconds, then asserts the condition once more,
		/// so a timeout fails the test instead of passing silently.
		/// </summary>
		static void WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 400 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		/// <summary>
		/// An empty array before anything has been opened lets callers compare counts without first
		/// checking that the log exists.
		/// </summary>
		static string[] browsed()
		{
			return File.Exists(StandInAgent.BrowserLog) ? File.ReadAllLines(StandInAgent.BrowserLog) : new string[0];
		}

		/// <summary>
		/// Writes a JobStatus document under the task's own subdirectory; the "s" format gives a
		/// sortable yyyy-MM-ddTHH:mm:ss time, so tests can place results relative to one another by
		/// date.
		/// </summary>
		static void WriteStatus(string task, string file, string result, int errors, DateTime date)
		{
			Directory.CreateDirectory(Path.Combine(StandInAgent.Dir, task));
			File.WriteAllText(Path.Combine(StandInAgent.Dir, task, file),
				"<JobStatus xmlns:a=\"urn:agent-management-data-structures\"><a:result>" + result + "</a:result><a:dateTime>"
				+ date.ToString("s") + "</a:dateTime><a:errors>" + errors + "</a:errors></JobStatus>");
		}

		static Settings LoadedSettings()
		{
			Settings settings = new Settings();
			// Any non-zero return from load fails the test here, so callers always get settings
			// that loaded successfully.
			Assert.Equal(0, settings.PowerSettings.load());
			return settings;
		}

		[Fact]
		public void StartsOnceForAnAdministratorAndLogsWithTheLogArgument()
		{
			StandInAgent.Setup("Daily");
			MaestroHost.Configure(url, helpUrl);
			string log = Path.Combine(Application.StartupPath, "Maestro.txt");
			// The old log is deleted first so that text from an earlier run cannot satisfy the
			// wait below.
			File.Delete(log);
			MethodInfo main = typeof(DlgMain).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			// Main runs on a thread of its own because it blocks in the form's message loop until
			// the dialog closes.
			Thread first = new Thread(() => main.Invoke(null, new object[] { new string[] { "log" } }));
			first.Start();
			WaitFor(() => Application.OpenForms.OfType<DlgMain>().Any());
			DlgMain dlg = Application.OpenForms.OfType<DlgMain>().Single();
			WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Settings loaded."));

			// A second start with the dialog still open must return without opening another
			// DlgMain; otherwise this call would block and the Single check could not be reached.
			main.Invoke(null, new object[] { new string[] { "log" } });
			Assert.Single(Application.OpenForms.OfType<DlgMain>());

			// The dialog belongs to the other thread, so Close is marshalled through Invoke; Join
			// then proves Main returned within 10 seconds.
			dlg.Invoke(new Action(dlg.Close));
			Assert.True(first.Join(10000));
			MaestroHost.StopWatching(dlg);
			Assert.Contains("Started.", File.ReadAllText(log));
		}

		[Fact]
		public void ClosesWithAnErrorWhenThePowerSettingsCannotBeRead()
		{
			StandInAgent.Setup("Daily");
			// Removing the global settings file makes the settings load fail, and the test expects
			// exactly one error dialog before the dialog is disposed and its tray icon hidden.
			File.Delete(Path.Combine(StandInAgent.Dir, "global.vvc"));
			MaestroHost host = null;
			List<string> dialogs = MaestroHost.Answering(DialogResult.OK, () => host = new MaestroHost());
			Assert.Contains("The settings could not be loaded", Assert.Single(dialogs));
			host.Dispose();
			Assert.True(host.Dlg.IsDisposed);
			Assert.False(((NotifyIcon)MaestroHost.Field(host.Dlg, "notifyIcon")).Visible);
		}

		[Fact]
		public void TrayShowsReadyUnreachableAndNetworkDown()
		{
			StandInAgent.Setup("Daily");
			using (MaestroHost host = new MaestroHost())
			{
				host.WaitForTooltip("Ready");
				// Counting Resize events over two seconds checks that the hidden dialog is not
				// resized repeatedly; up to five are tolerated.
				int resizes = 0;
				host.Do(() => host.Dlg.Resize += (s, e) => resizes++);
				Thread.Sleep(2000);
				Assert.InRange(resizes, 0, 5);
				// The three icons are used by index: 0 for ready, 1 for agent not reachable, and 2
				// for jobs running, as asserted in
				// JobProgressShowsRunningBackupsThenTheNewestResult.
				System.Collections.ArrayList icons = host.Get<System.Collections.ArrayList>("icons");
				Assert.Equal(3, icons.Count);
				Assert.Same(icons[0], host.Get<NotifyIcon>("notifyIcon").Icon);

				StandInAgent.Remove();
				ProcessHandler processes = host.Get<ProcessHandler>("processHandler");
				// HandleProcesses is called directly on the GUI thread through Do, so the result
				// does not depend on when a timer fires.
				host.Do(processes.HandleProcesses);
				Assert.Contains("Agent not reachable", host.Tooltip);
				Assert.Same(icons[1], host.Get<NotifyIcon>("notifyIcon").Icon);
				Assert.False(processes.AgentRunning);

				StandInAgent.Setup("Daily");
				host.Do(processes.HandleProcesses);
				host.Do(() =>
				{
					// Both the network flag and the DISCONNECTED notification are set, and the
					// tooltip shows three lines: caption, agent state and network state.
					host.Get<Settings>("settings").NetworkUp = false;
					host.Dlg.SetNotificationStatus(NotificationStatus.DISCONNECTED);
				});
				Assert.Equal("Backup Agent\nAgent ready\nNetwork down", host.Tooltip);
			}
		}

		[Fact]
		public void LaunchAndHelpOpenTheirUrlsAndAreDisabledWithoutThem()
		{
			StandInAgent.Setup("Daily");
			File.Delete(StandInAgent.BrowserLog);
			MaestroHost.Configure(url, helpUrl);
			using (MaestroHost host = new MaestroHost())
			{
				MenuItem launch = host.Get<MenuItem>("menuItemLaunchApp");
				Assert.Equal("Launch Backup Console", launch.Text);
				Assert.True(launch.Enabled);
				host.Do(launch.PerformClick);
				// Launch, a tray double-click and Help should each open one URL, giving three log
				// lines in all.
				host.Do(() => MaestroHost.Call(host.Dlg, "notifyIcon_DoubleClick", null, EventArgs.Empty));
				host.Do(host.Get<MenuItem>("menuItemHelp").PerformClick);
				WaitFor(() => browsed().Length == 3);
				// Sorting by length makes the check independent of the order in which the openings
				// were logged; helpUrl is longer than url, so it comes last.
				Assert.Equal(new[] { url, url, helpUrl }, browsed().OrderBy(u => u.Length).ToArray());
			}

			// With no console URL and an empty help URL both menu items must be disabled;
			// vendor.xml in the working directory supplies the product name used in the Launch
			// text.
			MaestroHost.Configure(null, "");
			File.WriteAllText("vendor.xml", "<vendor><appName>Branded Console</appName></vendor>");
			try
			{
				using (MaestroHost host = new MaestroHost())
				{
					Assert.Equal("Launch Branded Console", host.Get<MenuItem>("menuItemLaunchApp").Text);
					Assert.False(host.Get<MenuItem>("menuItemLaunchApp").Enabled);
					Assert.False(host.Get<MenuItem>("menuItemHelp").Enabled);
				}
			}
			finally
			{
				// Restores the shared configuration even when an assertion fails, because later
				// tests expect both URLs to be set.
				File.Delete("vendor.xml");
				MaestroHost.Configure(url, helpUrl);
			}
		}

		[Fact]
		public void StopProcessesAsksAndStopsTheRunningJobs()
		{
			StandInAgent.Setup("Daily");
			using (MaestroHost host = new MaestroHost())
			{
				MenuItem stop = host.Get<MenuItem>("menuItemStopProcesses");
				// The Stop item's Enabled state is only refreshed when the context menu pops up,
				// so the popup handler is called before each check.
				host.Do(() => MaestroHost.Call(host.Dlg, "contextMenu_Popup", null, EventArgs.Empty));
				Assert.False(stop.Enabled);

				StandInAgent.Run("backup Daily");
				host.Do(host.Get<ProcessHandler>("processHandler").HandleProcesses);
				host.Do(() => MaestroHost.Call(host.Dlg, "contextMenu_Popup", null, EventArgs.Empty));
				Assert.True(stop.Enabled);

				List<string> asked = MaestroHost.Answering(DialogResult.Cancel, () => host.Do(stop.PerformClick));
				Assert.Contains("Stop all running backup and restore jobs?", Assert.Single(asked));
				// After Cancel the job's line in the processes file must still hold its earlier
				// value.
				Assert.Contains("\t17\t", StandInAgent.State("processes"));

				MaestroHost.Answering(DialogResult.OK, () => host.Do(stop.PerformClick));
				// After OK the Daily job's line holds 0 and the cancelled text.
				Assert.Contains("\t0\tDaily\tJob of Daily cancelled", StandInAgent.State("processes"));
			}
		}

		[Fact]
		public void StatusShowsTheCurrentMessageAndTheConsoleLink()
		{
			StandInAgent.Setup("Daily");
			MaestroHost.Configure(url, helpUrl);
			using (MaestroHost host = new MaestroHost())
			{
				host.WaitForTooltip("Ready");
				List<string> shown = MaestroHost.Answering(DialogResult.OK, () => host.Do(host.Get<MenuItem>("menuItemStatus").PerformClick));
				Assert.Equal("Backup Agent|Ready|Backup Console", Assert.Single(shown));
			}
		}

		[Fact]
		public void ExitTellsTheAgentTheNetworkIsUpAndStopsTheTimers()
		{
			StandInAgent.Setup("Daily");
			using (MaestroHost host = new MaestroHost())
			{
				// The network state is set to "0" beforehand, so the "1" checked below can only
				// have been written during Exit.
				File.WriteAllText(Path.Combine(StandInAgent.Dir, ".vsmp", "network"), "0");
				host.Do(host.Get<MenuItem>("menuItemExit").PerformClick);
				Assert.Equal("1", StandInAgent.State("network"));
				Assert.False(((System.Windows.Forms.Timer)MaestroHost.Field(host.Dlg, "timerBackupStatus")).Enabled);
				Assert.False(((System.Windows.Forms.Timer)MaestroHost.Field(host.Dlg, "timerSchedule")).Enabled);
				Assert.False(((NotifyIcon)MaestroHost.Field(host.Dlg, "notifyIcon")).Visible);
			}
		}

		[Fact]
		public void NetworkDetectionFollowsDetectSeconds()
		{
			StandInAgent.Setup("Daily");
			using (MaestroHost host = new MaestroHost())
			{
				System.Windows.Forms.Timer timer = host.Get<System.Windows.Forms.Timer>("timerNetwork");
				Assert.False(timer.Enabled);
				Assert.Equal("1", StandInAgent.State("network"));


				host.Do(() =>
				{
					// Setting DetectSeconds alone does nothing until CheckNewSettings runs; the
					// timer interval is in milliseconds, so 901 seconds becomes 901 × 1000 =
					// 901000.
					host.Get<Settings>("settings").PowerSettings.DetectSeconds = 901;
					MaestroHost.Call(host.Dlg, "CheckNewSettings");
				});
				Assert.True(timer.Enabled);
				Assert.Equal(901000, timer.Interval);
			}
		}

		static void Shell(string command)
		{
			// The command is wrapped in double quotes for bash -c, so it must not contain double
			// quotes itself; a non-zero exit fails the test.
			using (System.Diagnostics.Process p = System.Diagnostics.Process.Start("bash", "-c \"" + command + "\""))
			{
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}

		/// <summary>
		/// Maestro runs in a network namespace of its own whose gateway is a veth peer in another,
		/// so that its pings reach no further than this machine.
		/// </summary>
		[Fact]
		public void NetworkDetectionPingsTheGatewayAndTellsTheAgent()
		{
			StandInAgent.Setup("Daily");
			StandInAgent.Run("set 901 n 1");
			string id = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
			// Names built from the process id, such as vvh4242 and vvg4242 for id 4242, keep
			// namespaces of concurrent runs apart.
			string host = "vvh" + id, gateway = "vvg" + id;
			Shell("ip netns add " + host + " && ip netns add " + gateway
				+ " && ip link add " + host + " netns " + host + " type veth peer name " + gateway + " netns " + gateway
				+ " && ip -n " + gateway + " addr add 10.231.0.1/24 dev " + gateway + " && ip -n " + gateway + " link set " + gateway + " up"
				+ " && ip -n " + host + " addr add 10.231.0.2/24 dev " + host + " && ip -n " + host + " link set " + host + " up"
				+ " && ip -n " + host + " link set lo up && ip -n " + host + " route add default via 10.231.0.1");
			System.Diagnostics.Process maestro = null;
			try
			{
				// Maestro.exe is started under mono inside the namespace, so its only reachable
				// gateway is the peer configured above.
				System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("ip",
					"netns exec " + host + " mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Maestro.exe"));
				start.UseShellExecute = false;
				maestro = System.Diagnostics.Process.Start(start);
				WaitFor(() => StandInAgent.State("network") == "1");
				// Bringing the gateway side down must make Maestro report the network as down,
				// seen as "0" in the agent's state file.
				Shell("ip -n " + gateway + " link set " + gateway + " down");
				WaitFor(() => StandInAgent.State("network") == "0");
			}
			finally
			{
				if (maestro != null)
				{
					maestro.Kill();
					maestro.WaitForExit();
				}
				// The two deletions are joined with ";" rather than "&&", so the second namespace
				// is removed even if deleting the first fails.
				Shell("ip netns del " + host + "; ip netns del " + gateway);
			}
		}

		[Fact]
		public void MissedAndFailedBackupsAreAskedAboutAndTheAnswerSent()
		{
			StandInAgent.Setup("Daily");
			ScheduleHandler schedule = new ScheduleHandler(LoadedSettings());
			// With nothing reported missed or failed, HandleSchedule must ask nothing and write no
			// actions file.
			schedule.InitializeEvent(null, null, false);
			schedule.HandleSchedule();
			Assert.Null(StandInAgent.State("actions"));

			// Two missed runs and one failed run give two prompts, one for each kind; answering
			// Yes to both yields "1 1".
			StandInAgent.Run("missed 2 1");
			List<string> asked = MaestroHost.Answering(DialogResult.Yes, schedule.HandleSchedule);
			Assert.Equal(new[] { "Missed Backups|2 scheduled backups were missed. Run them now?", "Failed Backup|A scheduled backup failed. Run it again now?" }, asked);
			Assert.Equal("1 1", StandInAgent.State("actions"));

			// Handling the same report again asks nothing, so one report is asked about only once.
			Assert.Empty(MaestroHost.Answering(DialogResult.Yes, schedule.HandleSchedule));

			StandInAgent.Run("missed 1 0");
			// A new report with only missed runs gives a single prompt; answering No changes the
			// recorded actions to "2 2".
			Assert.Single(MaestroHost.Answering(DialogResult.No, schedule.HandleSchedule));
			Assert.Equal("2 2", StandInAgent.State("actions"));

			// After this settings change and a fresh handler, a new missed report must bring no
			// prompt, and the actions file must not be written.
			StandInAgent.Run("set 903 b 0");
			schedule = new ScheduleHandler(LoadedSettings());
			schedule.InitializeEvent(null, null, false);
			File.Delete(Path.Combine(StandInAgent.Dir, ".vsmp", "actions"));
			StandInAgent.Run("missed 3 0");
			Assert.Empty(MaestroHost.Answering(DialogResult.Yes, schedule.HandleSchedule));
			Assert.Equal("2 2", StandInAgent.State("actions"));
		}

		[Fact]
		public void JobProgressShowsRunningBackupsThenTheNewestResult()
		{
			StandInAgent.Setup("Daily", "Weekly");
			using (MaestroHost host = new MaestroHost())
			{
				host.WaitForTooltip("Ready");
				StandInAgent.Run("backup Daily");
				host.WaitForTooltip("1 backups running");
				// The start balloon follows the tooltip in a call of its own.
				WaitFor(() => host.Get<NotifyIcon>("notifyIcon").BalloonTipText == "A backup has started.");
				// Icon 2 is the running-jobs icon.
				Assert.Same(host.Get<System.Collections.ArrayList>("icons")[2], host.Get<NotifyIcon>("notifyIcon").Icon);
				// Checks, on the GUI thread, that no open form needs Invoke from it, so every form
				// was created on that thread.
				Assert.False((bool)host.Dlg.Invoke(new Func<bool>(() => Application.OpenForms.Cast<Form>().Any(f => f.InvokeRequired))));
				// A last-backup status pass must not replace the running-jobs tooltip while a
				// backup is still running.
				host.Do(host.Get<BackupStatusHandler>("backupStatusHandler").HandleAgentStatus);
				Assert.Contains("1 backups running", host.Tooltip);

				// A restore completed an hour ago is older than the Daily failure written next, so
				// the failure is the newest result and is shown.
				WriteStatus("Weekly", "RestoreStatus.xml", "COMPLETED", 0, DateTime.Now.AddHours(-1));
				StandInAgent.Run("finish Daily FAILED");
				host.WaitForTooltip("Backup of Daily failed");
				Assert.Equal("The backup failed.", host.Get<NotifyIcon>("notifyIcon").BalloonTipText);
			}
		}

		[Fact]
		public void ProcessHandlerCountsLaunchedJobsAndRaisesTheStartBalloonOnce()
		{
			StandInAgent.Setup("Daily", "Weekly");
			List<NotificationStatus> notes = new List<NotificationStatus>();
			List<BalloonStatus> balloons = new List<BalloonStatus>();
			ProcessHandler processes = new ProcessHandler();
			processes.InitializeEvent(notes.Add, balloons.Add, false);
			// EndEvent is called right after InitializeEvent, and the recorded lists below are
			// still expected to fill.
			processes.EndEvent();

			processes.HandleProcesses();
			StandInAgent.Run("restore Weekly");
			processes.HandleProcesses();
			// A line of a type other than backup or restore is appended; the counts below show it
			// is counted as neither.
			File.AppendAllText(Path.Combine(StandInAgent.Dir, ".vsmp", "processes"), "9\t2\t17\tDaily\tverify\n");
			StandInAgent.Run("backup Daily");
			processes.HandleProcesses();
			Assert.Equal(1, processes.Backups);
			Assert.Equal(1, processes.Restores);
			StandInAgent.Run("finish Daily COMPLETED");
			StandInAgent.Run("finish Weekly COMPLETED");
			processes.HandleProcesses();
			// Each HandleProcesses call adds one notification: ready, then running twice, then
			// finished once both jobs end.
			Assert.Equal(new[] { NotificationStatus.AGENT_READY, NotificationStatus.PROCESSES_RUNNING, NotificationStatus.PROCESSES_RUNNING, NotificationStatus.PROCESSES_FINISHED }, notes.ToArray());
			// Two jobs start, but the start balloon is raised only once.
			Assert.Equal(new[] { BalloonStatus.PROCESS_STARTED }, balloons.ToArray());
		}

		[Fact]
		public void ProcessStatusReportsTheNewestResultOfAnyTask()
		{
			StandInAgent.Setup("Daily", "Weekly");
			List<NotificationStatus> notes = new List<NotificationStatus>();
			List<BalloonStatus> balloons = new List<BalloonStatus>();
			BackupStatusHandler status = new BackupStatusHandler();
			status.InitializeEvent(notes.Add, balloons.Add, false);
			status.HandleProcessStatus();
			// With no status files nothing is reported, not even a ready state.
			Assert.Empty(notes);

			WriteStatus("Daily", "BackupStatus.xml", "FAILED", 0, DateTime.Now.AddHours(-2));
			WriteStatus("Weekly", "RestoreStatus.xml", "COMPLETED", 3, DateTime.Now.AddHours(-1));
			// Of a Daily failure two hours old and a Weekly restore one hour old with 3 errors,
			// only the newer restore is reported, as RESTORE_WITH_ERRORS.
			status.HandleProcessStatus();
			WriteStatus("Daily", "BackupStatus.xml", "CANCELLED", 0, DateTime.Now);
			// The Daily cancellation written now becomes the newest and is reported; the older
			// Daily failure is never reported.
			status.HandleProcessStatus();
			Assert.Equal(new[] { NotificationStatus.RESTORE_WITH_ERRORS, NotificationStatus.BACKUP_CANCELLED }, notes.ToArray());
			Assert.Equal(new[] { BalloonStatus.RESTORE_WITH_ERRORS, BalloonStatus.BACKUP_CANCELLED }, balloons.ToArray());
			Assert.Equal("Daily", status.JobName);
			Assert.Equal(LastStatusLevel.PROCESS_COMPLETED, status.StatusLevel);
		}

		[Fact]
		public void LastBackupStatusRaisesFailedErrorsOverdueOrReady()
		{
			StandInAgent.Setup("Daily", "Weekly");
			List<NotificationStatus> notes = new List<NotificationStatus>();
			List<BalloonStatus> balloons = new List<BalloonStatus>();
			BackupStatusHandler status = new BackupStatusHandler();
			status.InitializeEvent(notes.Add, balloons.Add, false);

			// With no status files the agent is reported ready, without a balloon; the ready state
			// is the only notification with no balloon.
			status.HandleAgentStatus();
			// A completed backup eight days old is reported as overdue.
			WriteStatus("Daily", "BackupStatus.xml", "COMPLETED", 0, DateTime.Now.AddDays(-8));
			status.HandleAgentStatus();
			// A Weekly backup completed today with 2 errors is the newest result and sets Status
			// to COMPLETED_WITH_ERRORS.
			WriteStatus("Weekly", "BackupStatus.xml", "COMPLETED", 2, DateTime.Now);
			status.HandleAgentStatus();
			Assert.Equal(JobStatus.ResultType.COMPLETED_WITH_ERRORS, status.Status);
			WriteStatus("Weekly", "BackupStatus.xml", "FAILED", 0, DateTime.Now);
			status.HandleAgentStatus();
			Assert.Equal(new[] { NotificationStatus.AGENT_READY, NotificationStatus.BACKUP_OVERDUE, NotificationStatus.BACKUP_WITH_ERRORS, NotificationStatus.BACKUP_FAILED }, notes.ToArray());
			Assert.Equal(new[] { BalloonStatus.BACKUP_OVERDUE, BalloonStatus.BACKUP_WITH_ERRORS, BalloonStatus.BACKUP_FAILED }, balloons.ToArray());
		}

		/// <summary>
		/// The message has no window handle; the handlers under test read only msg, wParam and
		/// lParam.
		/// </summary>
		static Message Query(int msg, long wParam, long lParam)
		{
			return Message.Create(IntPtr.Zero, msg, new IntPtr(wParam), new IntPtr(lParam));
		}

		[Fact]
		public void ShutdownIsAllowedAskedOrDeniedAsTheSettingsSay()
		{
			StandInAgent.Setup("Daily");
			Settings settings = LoadedSettings();
			List<BalloonStatus> balloons = new List<BalloonStatus>();
			PowerMessageHandler power = new PowerMessageHandler(settings);
			power.InitializeEvent(IntPtr.Zero, null, balloons.Add, false);
			bool launch = false;
			Message m = Query(Const.WM_QUERYENDSESSION, 0, 0);
			StandInAgent.Run("backup Daily");
			// With a job running and no prevent option set, shutdown is allowed.
			Assert.True(power.HandleMessage(ref m, ref launch));

			settings.PowerSettings.PreventShutdown = true;
			// With PreventShutdown on, the query is denied with a zero Result and one
			// PREVENT_SHUTDOWN balloon.
			m = Query(Const.WM_QUERYENDSESSION, 0, 1);
			Assert.False(power.HandleMessage(ref m, ref launch));
			Assert.Equal(IntPtr.Zero, m.Result);
			Assert.Equal(new[] { BalloonStatus.PREVENT_SHUTDOWN }, balloons.ToArray());

			// 0x80000000 is the logoff flag of WM_QUERYENDSESSION; the test expects it to be
			// allowed even with PreventShutdown on.
			m = Query(Const.WM_QUERYENDSESSION, 0, 0x80000000L);
			Assert.True(power.HandleMessage(ref m, ref launch));

			settings.PowerSettings.AskPreventShutdown = true;
			m = Query(Const.WM_QUERYENDSESSION, 0, 0);
			bool allowed = true;
			// With AskPreventShutdown on, the user is asked; No denies the shutdown, and the
			// prompt gives the count of running jobs.
			List<string> asked = MaestroHost.Answering(DialogResult.No, () => allowed = power.HandleMessage(ref m, ref launch));
			Assert.False(allowed);
			Assert.Contains("1 backup or restore jobs are running", Assert.Single(asked));
			// Yes allows the shutdown and cancels the running Daily job, and launch stays false.
			MaestroHost.Answering(DialogResult.Yes, () => allowed = power.HandleMessage(ref m, ref launch));
			Assert.True(allowed);
			Assert.Contains("Job of Daily cancelled", StandInAgent.State("processes"));
			Assert.False(launch);

			settings.PowerSettings.AskBackupOnShutdown = true;
			// With AskBackupOnShutdown also on, the shutdown is denied, and Yes sets launch so
			// that a backup is started.
			asked = MaestroHost.Answering(DialogResult.Yes, () => allowed = power.HandleMessage(ref m, ref launch));
			Assert.Equal("Shut Down|Do you want to run a backup before the computer shuts down?", Assert.Single(asked));
			Assert.False(allowed);
			Assert.True(launch);
		}

		[Fact]
		public void SleepIsDeniedWhileJobsRunWhenPreventSleepIsOn()
		{
			StandInAgent.Setup("Daily");
			Settings settings = LoadedSettings();
			PowerMessageHandler power = new PowerMessageHandler(settings);
			power.InitializeEvent(IntPtr.Zero, null, null, false);
			bool launch = false;
			StandInAgent.Run("backup Daily");
			Message m = Query(Const.WM_POWERBROADCAST, Const.PBT_APMQUERYSUSPEND, 0);
			// With PreventSleep off, a suspend query is allowed even while a job runs.
			Assert.True(power.HandleMessage(ref m, ref launch));

			settings.PowerSettings.PreventSleep = true;
			// The same message reused with PreventSleep on is denied, and its Result is set to
			// BROADCAST_QUERY_DENY.
			Assert.False(power.HandleMessage(ref m, ref launch));
			Assert.Equal(new IntPtr(Const.BROADCAST_QUERY_DENY), m.Result);

			m = Query(Const.WM_POWERBROADCAST, Const.PBT_APMRESUMESUSPEND, 0);
			// Resume notifications are always let through; once the job finishes, a suspend query
			// is allowed again, as no jobs run.
			Assert.True(power.HandleMessage(ref m, ref launch));
			StandInAgent.Run("finish Daily COMPLETED");
			m = Query(Const.WM_POWERBROADCAST, Const.PBT_APMQUERYSUSPEND, 0);
			Assert.True(power.HandleMessage(ref m, ref launch));
		}

		[Fact]
		public void AChangedGlobalFileReloadsTheSettings()
		{
			StandInAgent.Setup("Daily");
			using (MaestroHost host = new MaestroHost())
			{
				System.Windows.Forms.Timer timer = host.Get<System.Windows.Forms.Timer>("timerNetwork");
				Assert.False(timer.Enabled);
				// The agent rewrites the global file; the dialog is expected to reload it on its
				// own, so the test waits instead of calling CheckNewSettings.
				StandInAgent.Run("set 901 n 60");
				WaitFor(() => timer.Enabled);
				Assert.Equal(60000, timer.Interval);
				// DetectSeconds is unsigned, hence 60u; the timer interval becomes 60 × 1000 =
				// 60000 ms.
				Assert.Equal(60u, host.Get<Settings>("settings").PowerSettings.DetectSeconds);
			}
		}

		[Fact]
		public void AgentCultureChoosesTheCultureOfTheTexts()
		{
			StandInAgent.Setup("Daily");
			// Registry.LocalMachine is backed by the directory set in MONO_REGISTRY_PATH by
			// StandInAgent's static constructor.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(Const.regKeyAgent);
			key.SetValue(Const.regValueAgentCulture, "de-DE");
			try
			{
				CultureInfo culture = null;
				// The culture is set on a thread of its own so the test thread's UI culture stays
				// unchanged for later tests.
				Thread t = new Thread(() =>
				{
					Utility.SetUICultureInfo();
					culture = Thread.CurrentThread.CurrentUICulture;
				});
				t.Start();
				t.Join();
				Assert.Equal("de-DE", culture.Name);
			}
			finally
			{
				key.DeleteValue(Const.regValueAgentCulture);
				key.Close();
			}
		}

		[Fact]
		public void TooltipIsCutToSixtyThreeCharacters()
		{
			// The caption, message and network state are joined with "\n".
			Assert.Equal("Backup Agent\nReady\nNetwork down", Utility.parseTooltipMessage("Backup Agent", "Ready", "Network down", TooltipFormat.MULTIPLE_LINES));
			string longMessage = new string('x', 70);
			// A 70-character message makes the whole tooltip a 63-character text: the first 60
			// characters plus "...", without the caption or network lines.
			Assert.Equal(new string('x', 60) + "...", Utility.parseTooltipMessage("Backup Agent", longMessage, "Network down", TooltipFormat.MULTIPLE_LINES));
			// The status text joins message and network state with "\n" and ends with
			// Environment.NewLine.
			Assert.Equal("Ready\n" + "Network down" + Environment.NewLine, Utility.parseStatusMessage("Ready", "Network down"));
		}
	}
}
