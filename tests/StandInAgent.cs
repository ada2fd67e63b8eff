using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Drives the stand-in agent (stubs/agent) in a fresh directory of this test run, and points
	/// the native stand-ins and Mono's registry at it.
	/// </summary>
	public static class StandInAgent
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "vvagent-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
		public static readonly string Dir = Path.Combine(Root, "data");
		public static readonly string BrowserLog = Path.Combine(Root, "browser.log");
		static readonly string script = findScript();

		static StandInAgent()
		{
			Environment.SetEnvironmentVariable("VV_AGENT_DIR", Dir);
			Environment.SetEnvironmentVariable("VV_EVENT_DIR", Path.Combine(Root, "events"));
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			Environment.SetEnvironmentVariable("VV_BROWSER_LOG", BrowserLog);
			Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(script) + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		static string findScript()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "stubs", "agent")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir, "stubs", "agent");
		}

		/// <summary>A new agent directory with Global.vvc and these tasks.</summary>
		public static void Setup(params string[] tasks)
		{
			Remove();
			Run("setup " + string.Join(" ", tasks));
		}

		/// <summary>Takes the agent's directory away at once, so that the agent is not reachable.</summary>
		public static void Remove()
		{
			if (!Directory.Exists(Dir))
				return;
			string gone = Dir + "-" + Guid.NewGuid();
			Directory.Move(Dir, gone);
			Directory.Delete(gone, true);
		}

		public static string Run(string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + script + "\" " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(info))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
				return output.Trim();
			}
		}

		public static string State(string name)
		{
			string file = Path.Combine(Dir, ".vsmp", name);
			return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
		}
	}
}
