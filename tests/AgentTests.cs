/*
 * Exercises the library against StandInAgent, which each test sets up first with the task names it
 * needs, so each Agent and list reads fresh state. Tests drive the agent with StandInAgent.Run
 * commands (starting jobs, setting tokens, choosing the version) and check what the library then
 * reports. RawDataProxyTests check the token file format both on disk and through the agent's
 * connector.
 */
using System;
using System.IO;
using System.Threading;
using TORTEVIO;
using Xunit;

namespace Tests
{
	public class AgentTests
	{
		[Fact]
		public void ConnectsToTheLocalAgentAndReadsItsVersion()
		{
			StandInAgent.Setup("Daily");
			Agent agent = new Agent();
			Assert.Equal((uint)vverrors.VVERR_OK, agent.testConnection());
			// "6.40.2595" parses to 6.4.0, because the second part packs minor and patch.
			Assert.Equal(new BuildVersion(6, 4, 0), agent.getVersion());
			Assert.True(agent.isWindowsAuthSupported);
			Assert.True(agent.IsLocalAgent);

			SystemInfo info = new SystemInfo(agent.connector);
			Assert.Equal(vverrors.VVERR_OK, info.load());
			Assert.Equal("6.40.2595", info.theSystemInfo.strAgentVersion);
		}

		[Fact]
		public void AnotherHostOrAMissingAgentIsNotReachable()
		{
			StandInAgent.Setup();
			Agent agent = new Agent();
			ConnectionInfo remote = new ConnectionInfo();
			remote.HostName = "backup-server";
			// A host other than the local one is expected to give VVERR_CONNECT_FAILED, and
			// getVersion then falls back to 0.0.0.
			agent.connectionInfo = remote;
			Assert.Equal(vverrors.VVERR_CONNECT_FAILED, agent.testConnection());
			Assert.Equal(new BuildVersion(0, 0, 0), agent.getVersion());

			agent.connectionInfo = new ConnectionInfo();
			Assert.Equal((uint)vverrors.VVERR_OK, agent.testConnection());
			// After Remove the same agent must fail again, so each testConnection is expected to
			// check anew rather than reuse an earlier success.
			StandInAgent.Remove();
			Assert.Equal(vverrors.VVERR_CONNECT_FAILED, agent.testConnection());
		}

		[Fact]
		public void WindowsAuthNeedsAgentVersion53()
		{
			// "5.20.100" parses to 5.2.0, below the 5.3 the test name asks for, so Windows auth is
			// neither supported nor switched on.
			StandInAgent.Run("setup --version 5.20.100");
			Agent agent = new Agent();
			Assert.False(agent.isWindowsAuthSupported);
			Assert.False(agent.connectionInfo.UseWindowsAuth);
		}

		[Fact]
		public void ConfigurationLoadsAndSavesFlagsAndPowerSettings()
		{
			StandInAgent.Setup();
			// Tokens are set before the Agent is created, so the loaded values come from what the
			// agent holds.
			StandInAgent.Run("set 901 n 60");
			StandInAgent.Run("set 905 b 1");
			Agent agent = new Agent();
			AgentConfiguration configuration = agent.Configuration;
			Assert.Equal(0, agent.LastError);
			Assert.True(configuration.IsLoaded);
			Assert.True(configuration.autoRestartMissed);
			Assert.Equal(60u, configuration.PowerManagementSettings.DetectSeconds);
			Assert.True(configuration.PowerManagementSettings.PreventSleep);
			Assert.False(configuration.PowerManagementSettings.PreventShutdown);
			Assert.Equal(new BuildVersion(6, 4, 0), configuration.buildVersion);

			configuration.autoRestartFailed = false;
			// The reload expects autoRestartMissed still true: only the property's change is
			// saved, and this write to bAutoRestartMissed is not.
			configuration.bAutoRestartMissed = false;
			configuration.PowerManagementSettings.PreventShutdown = true;
			Assert.Equal(0, configuration.save());

			// A new Agent reads again from the agent, so these asserts check what save wrote, not
			// the cached object.
			AgentConfiguration reloaded = new Agent().Configuration;
			Assert.False(reloaded.autoRestartFailed);
			Assert.True(reloaded.autoRestartMissed);
			Assert.True(reloaded.PowerManagementSettings.PreventShutdown);
			Assert.Equal(60u, reloaded.PowerManagementSettings.DetectSeconds);
		}

		[Fact]
		public void ConfigurationWithoutGlobalFileFailsAndCannotSave()
		{
			StandInAgent.Setup();
			// Without global.vvc, LastError is set, IsLoaded stays false and save returns -1.
			File.Delete(Path.Combine(StandInAgent.Dir, "global.vvc"));
			Agent agent = new Agent();
			AgentConfiguration configuration = agent.Configuration;
			Assert.NotEqual(0, agent.LastError);
			Assert.False(configuration.IsLoaded);
			Assert.Equal(-1, configuration.save());
		}

		[Fact]
		public void TaskListReadsTheAgentsTasksButNotGlobal()
		{
			StandInAgent.Setup("Daily", "Weekly");
			// The appended line's quoted value is expected as Weekly's description, so the later
			// token wins and its quotes are removed.
			File.AppendAllText(Path.Combine(StandInAgent.Dir, "Weekly.vvc"), "213 s \"Quoted\"\n");
			Agent agent = new Agent();
			Assert.Equal(0, agent.taskList.load());
			Assert.Equal(2, agent.taskList.Count);
			Assert.Equal("Backup of Daily", agent.taskList.GetTaskByName("Daily").description);
			Assert.Equal("Quoted", agent.taskList.GetTaskByName("Weekly").description);
			// Global is not listed as a task; isValidName also rejects lowercase "global", a slash
			// and an empty name.
			Assert.Null(agent.taskList.GetTaskByName("Global"));

			Assert.True(Task.isValidName("Daily"));
			Assert.False(Task.isValidName("global"));
			Assert.False(Task.isValidName("a/b"));
			Assert.False(Task.isValidName(""));

			StandInAgent.Remove();
			// With the agent gone, a forced reload throws ApplicationException instead of
			// returning a code.
			Assert.Throws<ApplicationException>(() => agent.taskList.load(true));
		}

		[Fact]
		public void ProcessListShowsRunningJobsWithProgressAndClones()
		{
			StandInAgent.Setup("Daily", "Weekly");
			// Run returns the new process id as text.
			int backup = int.Parse(StandInAgent.Run("backup Daily"));
			int restore = int.Parse(StandInAgent.Run("restore Weekly"));
			ProcessList list = new Agent().processList;
			Assert.Equal(0, list.loadWithProgress());
			Assert.Equal(2, list.Count);
			Process p = list.getProcessByID(restore);
			Assert.Equal("Weekly", p.taskName);
			Assert.Equal(1, p.command);
			Assert.Equal(17, p.status);
			Assert.Equal("restore of Weekly running", p.progress.statusMessage);
			Assert.Null(list.getProcessByID(99));

			// The clone is deep: renaming a process in the copy leaves the original alone, and
			// progress is copied along.
			ProcessList copy = (ProcessList)list.Clone();
			copy.getProcessByID(backup).taskName = "changed";
			Assert.Equal("Daily", list.getProcessByID(backup).taskName);
			Assert.Equal("backup of Daily running", copy.getProcessByID(backup).progress.statusMessage);

			Assert.Equal(1, list.remove(list.getProcessByID(backup)));
			Assert.Null(list.getProcessByID(backup));
			Assert.True(list.Count == 1);
		}

		[Fact]
		public void MonitoringThreadRaisesRefreshOnTheAgentsEvent()
		{
			StandInAgent.Setup("Daily");
			ProcessList list = new Agent().processList;
			list.load();
			ManualResetEvent refreshed = new ManualResetEvent(false);
			// The handler runs on the monitoring thread, so a ManualResetEvent carries the signal
			// back to the test.
			list.OnProcessListRefreshed += () => refreshed.Set();
			Assert.True(list.startMonitoringThread());
			try
			{
				Thread.Sleep(300);
				// After 300 ms with no change on the agent, no refresh must have been raised.
				Assert.False(refreshed.WaitOne(0));
				StandInAgent.Run("backup Daily");
				Assert.True(refreshed.WaitOne(5000));
				// A refresh marks the list as not loaded, so the next read loads it again.
				Assert.False(list.IsLoaded);
			}
			finally
			{
				// Stopping in finally keeps a failed assertion from leaving the monitoring thread
				// running.
				Assert.True(list.stopMonitoringThread());
			}
		}

		[Fact]
		public void StopCancelsGracefullyAndTerminateRemoves()
		{
			StandInAgent.Setup("Daily", "Weekly");
			int first = int.Parse(StandInAgent.Run("backup Daily"));
			int second = int.Parse(StandInAgent.Run("backup Weekly"));
			Agent agent = new Agent();
			agent.processList.load();

			// stop is expected to return 1 and leave the process listed after a forced reload,
			// with its progress message saying it was cancelled.
			Assert.Equal(1, agent.processList.getProcessByID(first).stop());
			agent.processList.load(true);
			Process cancelled = agent.processList.getProcessByID(first);
			Assert.Equal(0, cancelled.status & 17);
			cancelled.progress.load();
			Assert.Contains("cancelled", cancelled.progress.statusMessage);

			// terminate returns 0, and after a forced reload the process is no longer listed.
			Assert.Equal(0, agent.processList.getProcessByID(second).terminate());
			agent.processList.load(true);
			Assert.Null(agent.processList.getProcessByID(second));

			// A process built by hand with an id the agent does not have gets VVERR_FAILED from
			// both stopOnly and progress.load.
			Process unknown = new Process(agent.connector);
			unknown.processId = 99;
			Assert.Equal(vverrors.VVERR_FAILED, unknown.stopOnly());
			Assert.Equal(vverrors.VVERR_FAILED, unknown.progress.load());
		}

		[Fact]
		public void PlatformHereLetsAProgramVetoSleepAndAskAtShutdown()
		{
			// All three Platform answers follow from its one NT 6.0 flag, so these asserts hold
			// only where that flag is off.
			Assert.True(Platform.Current.CanPreventSleepOrHibernate);
			Assert.True(Platform.Current.CanPromptOnShutdown);
			Assert.False(Platform.Current.IsRegisterShutdownBlockReasonRequired);
			Assert.True(new PowerManagement().IsAskBackupOnShutdownSupported);
		}
	}

	public class RawDataProxyTests
	{
		[Fact]
		public void TokensAreWrittenSavedAndReadBack()
		{
			StandInAgent.Setup();
			RawDataProxy data = new RawDataProxy();
			// The build version string and file version given here are read back by
			// getBuildVersion and getFileVersion.
			Assert.Equal(0, data.createTaskData("4.57.beta", 3));
			// Quotes, a newline and a backslash must be escaped on save and restored exactly on
			// load.
			data.setString(213, "Daily \"full\" backup\nsecond line \\ end");
			data.setNumeric(901, -5);
			// A password is kept apart from plain strings, so getString on the same id gives null.
			data.setPassword(300, "secret");
			data.setBool(905, true);
			data.setStringWithDelete(214, "gone");
			// Setting an empty string with delete removes the token, so getString later gives
			// null, not an empty string.
			data.setStringWithDelete(214, "");
			string file = Path.Combine(StandInAgent.Dir, "Daily.vvc");
			Assert.Equal(0, data.save(file));

			RawDataProxy loaded = new RawDataProxy();
			// Saved as "Daily.vvc" in the agent's directory but loaded as "daily.VVC", so the name
			// is expected to resolve against that directory without regard to case.
			Assert.Equal(0, loaded.load("daily.VVC"));
			Assert.Equal("Daily \"full\" backup\nsecond line \\ end", loaded.getString(213));
			Assert.Equal(-5, loaded.getNumeric(901));
			Assert.Equal("secret", loaded.getPassword(300));
			Assert.Null(loaded.getString(300));
			Assert.True(loaded.getBool(905));
			Assert.Null(loaded.getString(214));
			// A missing bool reads false, while getBoolWithDefault returns the default passed in.
			Assert.False(loaded.getBool(906));
			Assert.True(loaded.getBoolWithDefault(906, true));
			Assert.Equal("4.57.beta", loaded.getBuildVersion());
			Assert.Equal(3, loaded.getFileVersion());

			BuildVersion v = new BuildVersion();
			v.load(loaded);
			// "4.57.beta" gives 4.5.7: the two digits of the second part become minor and patch.
			Assert.Equal(new BuildVersion(4, 5, 7), v);

			loaded.deleteToken(905);
			// Once the token is deleted, the default applies again.
			Assert.False(loaded.getBoolWithDefault(905, false));
			Assert.NotEqual(0, new RawDataProxy().load("Missing.vvc"));
		}

		[Fact]
		public void ContentGoesThroughTheAgentAsText()
		{
			StandInAgent.Setup("Daily");
			Agent agent = new Agent();
			RawDataProxy data = new RawDataProxy();
			object content = string.Empty;
			// The content is passed by ref as object and comes back holding the file's text.
			Assert.Equal(0, data.loadContent(agent.connector, "Daily.vvc", ref content));
			Assert.Contains("213 s Backup of Daily", (string)content);

			// The appended non-ASCII text must survive a save through the connector and a load
			// back.
			Assert.Equal(0, data.saveContent(agent.connector, "Copy.vvc", (string)content + "214 s Ünïcode ✓\n"));
			Assert.Equal(0, data.load(agent.connector, "Copy.vvc"));
			Assert.Equal("Ünïcode ✓", data.getString(214));

			// Given a connector, createTaskData takes the build version from the agent and starts
			// with no tokens.
			Assert.Equal(0, data.createTaskData(agent.connector));
			Assert.Equal("6.40.2595", data.getBuildVersion());
			Assert.Null(data.getString(213));
		}
	}
}
