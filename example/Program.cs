/*
 * Walks the TORTEVIO API in order: a connection test, then the configuration, the task list and
 * the process list, then a write back. Each failed step ends the program with exit code 1, and the
 * save status becomes the exit code.
 */
using System;
using TORTEVIO;

namespace Example
{
	/// <summary>
	/// Connects to the local agent, prints its version, configuration, tasks and running
	/// processes, then turns the missed-backup auto-restart flag around and saves it.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			Agent agent = new Agent();
			// testConnection returns a vverrors code, and any code other than VVERR_OK stops the
			// program before later calls.
			if (agent.testConnection() != vverrors.VVERR_OK)
			{
				Console.WriteLine("The agent is not reachable.");
				return 1;
			}
			Console.WriteLine("Agent version: " + agent.getVersion());

			// Reading Configuration returns no code itself; failure shows only in agent.LastError,
			// which has to be checked right after.
			AgentConfiguration configuration = agent.Configuration;
			if (agent.LastError != vverrors.VVERR_OK)
			{
				Console.WriteLine("The configuration could not be loaded: " + agent.LastError);
				return 1;
			}
			PowerManagement power = configuration.PowerManagementSettings;
			Console.WriteLine("Auto-restart missed: " + configuration.autoRestartMissed + ", failed: " + configuration.autoRestartFailed);
			Console.WriteLine("Network detection every " + power.DetectSeconds + " s; prevent sleep: " + power.PreventSleep + ", prevent shutdown: " + power.PreventShutdown);

			agent.taskList.load();
			Console.WriteLine("Tasks:");
			foreach (Task task in agent.taskList)
				Console.WriteLine("  " + task.taskName + ": " + task.description);

			// loadWithProgress also fills each process's progress, which the loop reads through
			// process.progress.statusMessage.
			agent.processList.loadWithProgress();
			Console.WriteLine("Running processes:");
			for (int i = 0; i < agent.processList.Count; i++)
			{
				Process process = agent.processList[i];
				Console.WriteLine("  " + process.processId + " " + process.taskName + ": " + process.progress.statusMessage);
			}

			// This changes the agent's stored setting, so a second run flips it back.
			configuration.autoRestartMissed = !configuration.autoRestartMissed;
			int status = configuration.save();
			Console.WriteLine("Auto-restart missed is now " + configuration.autoRestartMissed + " (save: " + status + ")");
			// The tests expect save to return 0 on success and -1 when the configuration was never
			// loaded.
			return status;
		}
	}
}
