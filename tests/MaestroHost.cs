using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Maestro;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs Maestro's hidden form on a thread of its own, as Application.Run does in Main, and
	/// answers the dialogs it opens, since no person is there to.
	/// </summary>
	public sealed class MaestroHost : IDisposable
	{
		public DlgMain Dlg;
		readonly Thread thread;

		public MaestroHost()
		{
			ManualResetEvent ready = new ManualResetEvent(false);
			thread = new Thread(() =>
			{
				Dlg = new DlgMain();
				Dlg.Load += (s, e) => ready.Set();
				Application.Run(Dlg);
				ready.Set();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(ready.WaitOne(20000));
		}

		/// <summary>Writes Maestro.cfg beside the program, as its setup would.</summary>
		public static void Configure(string url, string helpUrl)
		{
			State state = new State();
			state.BackupConsoleUrl = url;
			state.BackupConsoleHelpUrl = helpUrl;
			State.save(state);
		}

		public T Get<T>(string field)
		{
			return (T)Dlg.Invoke(new Func<object>(() => Field(Dlg, field)));
		}

		public void Do(Action action)
		{
			Dlg.Invoke(action);
		}

		public string Tooltip
		{
			get { return Get<NotifyIcon>("notifyIcon").Text; }
		}

		/// <summary>Waits until the tooltip holds the text, as the icon changes on other threads.</summary>
		public void WaitForTooltip(string text)
		{
			for (int i = 0; i < 200 && !Tooltip.Contains(text); i++)
				Thread.Sleep(50);
			Assert.Contains(text, Tooltip);
		}

		public void Dispose()
		{
			if (!Dlg.IsDisposed && Dlg.IsHandleCreated)
				Dlg.Invoke(new Action(Dlg.Close));
			thread.Join(10000);
			StopWatching(Dlg);
		}

		/// <summary>
		/// The form leaves its watcher of the agent's directory running; the tests take that
		/// directory away, so the watcher is stopped with the form.
		/// </summary>
		public static void StopWatching(DlgMain dlg)
		{
			((FileSystemWatcher)Field(dlg, "globalVVCFileWatcher")).Dispose();
		}

		public static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
		}

		/// <summary>
		/// Runs the action and answers each of Maestro's dialogs that opens meanwhile; returns
		/// the title and texts of each, in order.
		/// </summary>
		public static List<string> Answering(DialogResult answer, Action action)
		{
			List<string> seen = new List<string>();
			HashSet<Form> answered = new HashSet<Form>();
			bool done = false;
			Thread answerer = new Thread(() =>
			{
				while (!Volatile.Read(ref done))
				{
					Form[] forms;
					try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
					catch (InvalidOperationException) { continue; }
					foreach (Form f in forms)
						if (f is Maestro.MessageBox && !answered.Contains(f) && f.IsHandleCreated)
						{
							answered.Add(f);
							f.Invoke(new Action(() =>
							{
								seen.Add(f.Text + "|" + string.Join("|", texts(f)));
								f.DialogResult = answer;
							}));
						}
					Thread.Sleep(50);
				}
			});
			answerer.Start();
			try
			{
				action();
			}
			finally
			{
				Volatile.Write(ref done, true);
				answerer.Join();
			}
			return seen;
		}

		static IEnumerable<string> texts(Control c)
		{
			foreach (Control child in c.Controls)
			{
				if (child is Label)
					yield return child.Text + (child.Enabled ? "" : " (disabled)");
				foreach (string t in texts(child))
					yield return t;
			}
		}
	}
}
