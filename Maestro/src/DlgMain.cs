/*
 * Runs a hidden tray application that watches a backup agent and shows its state through the tray
 * icon, its tooltip, balloon tips and a context menu. Five handler objects each own one concern
 * (network, power messages, schedule, running processes, backup status) and report back through
 * two delegates, SetNotificationStatus and SetBalloonStatus, which pick the icon and texts. Four
 * WinForms timers poll the handlers on the UI thread; each tick stops its timer and restarts it in
 * finally, so one poll never overlaps the next. The constructor builds and wires the handlers,
 * then Load reads State and the power settings, loads the icons and starts the timers with
 * intervals taken from State. A file watcher reloads the settings when global.vvc is written, and
 * session-end and suspend queries from Windows are passed to the power handler, which decides
 * whether default processing still runs.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using TORTEVIO;
using TORTEVIO.Vendor;

namespace Maestro
{
	/// <summary>
	/// The main form is never meant to be seen: it stays minimized, borderless and out of the
	/// taskbar, and exists to own the tray icon, the timers and the window that receives system
	/// messages.
	/// </summary>
	public class DlgMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem menuItemExit;
		private System.Windows.Forms.MenuItem menuItemHelp;
		private System.Windows.Forms.MenuItem menuItemSeparator3;

		private System.Windows.Forms.Timer timerNetwork;
		private System.Windows.Forms.Timer timerSchedule;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Timer timerProcesses;
		private System.IO.FileSystemWatcher globalVVCFileWatcher;
		private System.Windows.Forms.MenuItem menuItemLaunchApp;
		private System.Windows.Forms.MenuItem menuItemStopProcesses;
		private System.Windows.Forms.MenuItem menuItemSeparator2;
		private System.Windows.Forms.MenuItem menuItemSeparator1;
		private System.Windows.Forms.Timer timerBackupStatus;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Win32 message numbers for the session-end query and power broadcasts, and the broadcast
		/// code for a suspend query; WndProc matches them against incoming messages.
		/// </summary>
		private const int WM_QUERYENDSESSION = 0x0011;
		private const int WM_POWERBROADCAST = 0x0218;
		private const int PBT_APMQUERYSUSPEND = 0x0000;

		/// <summary>
		/// Text shown by the status dialog; it stays null until a status produces a non-empty first
		/// message, and DlgStatus gets whatever value it holds.
		/// </summary>
		private string currentStatusMessage = null;
		private Handlers.NetworkHandler        networkHandler;
		private Handlers.PowerMessageHandler    powerMessageHandler;
		private Handlers.ScheduleHandler        scheduleHandler;
		private Handlers.ProcessHandler		   processHandler;
        private Handlers.BackupStatusHandler    backupStatusHandler;
		private Settings settings;
		private NotificationHandler notificationHandler;
		private BalloonHandler balloonHandler;
		/// <summary>
		/// Tracks which tray icon is shown so repeated statuses skip redundant icon swaps; it
		/// starts as NO_ICON, so the first icon request always applies.
		/// </summary>
		private IconStatus iconStatus;
		/// <summary>
		/// Records the last status that got past the early returns in SetNotificationStatus.
		/// </summary>
		private NotificationStatus currentStatus;
		/// <summary>
		/// Ordered tray icons, filled in Load by LoadVendorIcons or LoadDefaultIcons; it is empty
		/// until then, so any icons[i] lookup made before Load throws, and SetNotificationStatus
		/// only logs that exception.
		/// </summary>
		private ArrayList icons;
		private System.Windows.Forms.MenuItem menuItemStatus;
		private State state;
		private VendorInfo vendorInfo;
		/// <summary>
		/// Becomes true only after Load finishes without an exception; VisibleChanged relies on it
		/// so its re-hide logic stays inactive during startup.
		/// </summary>
		private bool isLoaded;
		/// <summary>
		/// Static so Main can set it from the command line before the form exists; every handler
		/// and log call receives it.
		/// </summary>
		public static bool bVerbose = false;

        /// <summary>
        /// Builds the handlers before any window message can reach WndProc and wires each one to
        /// the two status callbacks; the same Settings instance is handed to the network, power and
        /// schedule handlers.
        /// </summary>
        public DlgMain()
		{
			Utility.SetUICultureInfo();

			InitializeComponent();
			vendorInfo = new VendorInfo();
			localizeContextMenu();

			// A log file is created only when the first command-line argument asked for logging.
			if(bVerbose)
			{
				Utility.CreateLog("Maestro.txt");
				Utility.LogMessage(bVerbose,"#log_app_started");
			}

			icons = new ArrayList();
			notificationHandler = new NotificationHandler(this.SetNotificationStatus);
			balloonHandler = new BalloonHandler(this.SetBalloonStatus);
			settings = new Settings();
			networkHandler = new Handlers.NetworkHandler(settings);
			powerMessageHandler = new Handlers.PowerMessageHandler(settings);
			scheduleHandler = new Handlers.ScheduleHandler(settings);
			processHandler = new Handlers.ProcessHandler();
            backupStatusHandler = new Handlers.BackupStatusHandler();

			networkHandler.InitializeEvent(notificationHandler, balloonHandler, bVerbose);
			// Reading this.Handle creates the form's window handle at this point, so the power
			// handler gets a real window even though the form is never shown.
			powerMessageHandler.InitializeEvent(this.Handle, notificationHandler, balloonHandler, bVerbose);
			scheduleHandler.InitializeEvent(notificationHandler, balloonHandler, bVerbose);
			processHandler.InitializeEvent(notificationHandler, balloonHandler, bVerbose);
			backupStatusHandler.InitializeEvent(notificationHandler, balloonHandler, bVerbose);
			iconStatus = IconStatus.NO_ICON;
			currentStatus = NotificationStatus.NONE;
			isLoaded = false;
		}


		/// <summary>
		/// Verificar se já existe uma instância ativa do aplicativo em questão
		/// no caso de já estar uma instância ativa, esta nova não será executada.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Only the first argument is checked, and it is lowercased first, so "LOG" or "Log"
			// turn logging on as well.
			if (args.Length > 0 && args[0].ToLower () == "log")
				bVerbose = true;

			try
			{
				// Users who are neither administrators nor backup operators get no form and no
				// message; Main just returns.
				WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				if(principal.IsInRole(WindowsBuiltInRole.Administrator) || principal.IsInRole(WindowsBuiltInRole.BackupOperator))
				{
					// The Local\ prefix places the mutex in the current session's namespace, so
					// the limit is one instance per logged-on session.
					string mutexName = @"Local\73DE48F7-77FE-421a-877D-7B7F970675B3";
					bool isCreated = false;

					// The new instance requests initial ownership; isCreated comes back false when
					// another instance already holds the name, and this process then ends without
					// showing anything.
					singleton = new Mutex(true, mutexName, out isCreated);

					if(isCreated)
					{
						Application.Run(new DlgMain());
						// Keeps the mutex reachable until Application.Run returns, so ownership
						// lasts for the whole life of the message loop.
						GC.KeepAlive(singleton);
					}
				}
			}
			catch(Exception exc)
			{
				// Any exception thrown during startup or by the message loop ends up here and is
				// only passed to LogMessage together with the verbose flag.
				Utility.LogMessage(bVerbose, exc.Message);
			}
		}

		static Mutex singleton;



		/// <summary>
		/// Disposing components also disposes the tray icon and the four timers, since they were
		/// created with that container. Each handler then gets EndEvent; the constructor always
		/// assigns the handlers, so no null checks are made.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}

				networkHandler.EndEvent();
				powerMessageHandler.EndEvent();
				scheduleHandler.EndEvent();
				processHandler.EndEvent();
                backupStatusHandler.EndEvent();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgMain));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItemLaunchApp = new System.Windows.Forms.MenuItem();
			this.menuItemSeparator1 = new System.Windows.Forms.MenuItem();
			this.menuItemStopProcesses = new System.Windows.Forms.MenuItem();
			this.menuItemStatus = new System.Windows.Forms.MenuItem();
			this.menuItemSeparator2 = new System.Windows.Forms.MenuItem();
			this.menuItemHelp = new System.Windows.Forms.MenuItem();
			this.menuItemSeparator3 = new System.Windows.Forms.MenuItem();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.timerNetwork = new System.Windows.Forms.Timer(this.components);
			this.timerSchedule = new System.Windows.Forms.Timer(this.components);
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.timerProcesses = new System.Windows.Forms.Timer(this.components);
			this.globalVVCFileWatcher = new System.IO.FileSystemWatcher();
			this.timerBackupStatus = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.globalVVCFileWatcher)).BeginInit();
			this.SuspendLayout();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.contextMenu;
			resources.ApplyResources(this.notifyIcon, "notifyIcon");
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemLaunchApp,
																						 this.menuItemSeparator1,
																						 this.menuItemStopProcesses,
																						 this.menuItemStatus,
																						 this.menuItemSeparator2,
																						 this.menuItemHelp,
																						 this.menuItemSeparator3,
																						 this.menuItemExit});
			this.contextMenu.Popup += new System.EventHandler(this.contextMenu_Popup);
			// 
			// menuItemLaunchApp
			// 
			this.menuItemLaunchApp.Index = 0;
			resources.ApplyResources(this.menuItemLaunchApp, "menuItemLaunchApp");
			this.menuItemLaunchApp.Click += new System.EventHandler(this.menuItemLaunchApp_Click);
			// 
			// menuItemSeparator1
			// 
			this.menuItemSeparator1.Index = 1;
			resources.ApplyResources(this.menuItemSeparator1, "menuItemSeparator1");
			// 
			// menuItemStopProcesses
			// 
			this.menuItemStopProcesses.Index = 2;
			resources.ApplyResources(this.menuItemStopProcesses, "menuItemStopProcesses");
			this.menuItemStopProcesses.Click += new System.EventHandler(this.menuItemStopProcesses_Click);
			// 
			// menuItemStatus
			// 
			this.menuItemStatus.Index = 3;
			resources.ApplyResources(this.menuItemStatus, "menuItemStatus");
			this.menuItemStatus.Click += new System.EventHandler(this.menuItemStatus_Click);
			// 
			// menuItemSeparator2
			// 
			this.menuItemSeparator2.Index = 4;
			resources.ApplyResources(this.menuItemSeparator2, "menuItemSeparator2");
			// 
			// menuItemHelp
			// 
			this.menuItemHelp.Index = 5;
			resources.ApplyResources(this.menuItemHelp, "menuItemHelp");
			this.menuItemHelp.Click += new System.EventHandler(this.menuItemHelp_Click);
			// 
			// menuItemSeparator3
			// 
			this.menuItemSeparator3.Index = 6;
			resources.ApplyResources(this.menuItemSeparator3, "menuItemSeparator3");
			// 
			// menuItemExit
			// 
			this.menuItemExit.Index = 7;
			resources.ApplyResources(this.menuItemExit, "menuItemExit");
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// timerNetwork
			// 
			this.timerNetwork.Interval = 1000;
			this.timerNetwork.Tick += new System.EventHandler(this.timerNetwork_Tick);
			// 
			// timerSchedule
			// 
			this.timerSchedule.Interval = 1000;
			this.timerSchedule.Tick += new System.EventHandler(this.timerSchedule_Tick);
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "");
			this.imageList.Images.SetKeyName(1, "");
			this.imageList.Images.SetKeyName(2, "");
			// 
			// timerProcesses
			// 
			this.timerProcesses.Interval = 5000;
			this.timerProcesses.Tick += new System.EventHandler(this.timerProcesses_Tick);
			// 
			// globalVVCFileWatcher
			// 
			this.globalVVCFileWatcher.EnableRaisingEvents = true;
			this.globalVVCFileWatcher.Filter = "global.vvc";
			this.globalVVCFileWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
			this.globalVVCFileWatcher.SynchronizingObject = this;
			this.globalVVCFileWatcher.Changed += new System.IO.FileSystemEventHandler(this.globalVVCFileWatcher_Changed);
			// 
			// timerBackupStatus
			// 
			this.timerBackupStatus.Interval = 5000;
			this.timerBackupStatus.Tick += new System.EventHandler(this.timerBackupStatus_Tick);
			// 
			// DlgMain
			// 
			resources.ApplyResources(this, "$this");
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "DlgMain";
			this.ShowInTaskbar = false;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Resize += new System.EventHandler(this.DlgMain_Resize);
			this.VisibleChanged += new System.EventHandler(this.DlgMain_VisibleChanged);
			this.Load += new System.EventHandler(this.DlgMain_Load);
			((System.ComponentModel.ISupportInitialize)(this.globalVVCFileWatcher)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region Action Handlers
		/// <summary>
		/// Hides the form first, then runs the startup steps in an order that matters: State must
		/// be loaded before the menu and timers read it, and the icons must exist before any status
		/// picks one. Any failure shows a dialog and closes the form, which ends Application.Run
		/// because this is the main form.
		/// </summary>
		private void DlgMain_Load(object sender, System.EventArgs e)
		{
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Visible = false;

			try
			{
				// The watcher has no directory until this point, so settings changes cannot be
				// picked up before Load runs.
				globalVVCFileWatcher.Path = Utility.getAgentInstallDirectory();
				Utility.SetProcessShutdownParameters(Const.nShutdownPriority, 0);

				state = State.load();

				initializeContextMenu();

				LoadVendorIcons();
				SetNotificationStatus(NotificationStatus.CONNECTED);

				// A nonzero return code means loading failed; it is turned into an exception so
				// the generic catch below shows the settings error dialog and closes the form.
				int ret = settings.PowerSettings.load();
				if(ret != 0)
					throw new Exception(Utility.GetString("#log_load_settings_failed"));

				Utility.LogMessage(bVerbose, Utility.GetString("#msgSettingsLoaded"));

				// Either starts the network timer with the configured period or turns network
				// detection off.
				CheckNewSettings();

				// An interval of zero or less from State leaves that timer stopped.
				if(state.TimerIntervals.AgentRequestInterval > 0)
				{
					timerSchedule.Interval = state.TimerIntervals.AgentRequestInterval;
					timerSchedule.Start();
				}

				if(state.TimerIntervals.ProcessInterval > 0)
				{
					timerProcesses.Interval = state.TimerIntervals.ProcessInterval;
					timerProcesses.Start();
				}

				if(state.TimerIntervals.BackupStatusInterval > 0)
				{
					timerBackupStatus.Interval = state.TimerIntervals.BackupStatusInterval;
					timerBackupStatus.Start();
				}
				// Calling the tick directly polls the backup status at once. Because the tick
				// restarts its timer in finally, this timer ends up running even when the State
				// interval is zero, at its designer interval of 5000 ms.
				this.timerBackupStatus_Tick(null, null);

				isLoaded = true;
			}
			catch (System.Security.SecurityException)
			{
				// The tray icon is hidden before Close so it does not stay in the tray after the
				// process has gone.
				string strMessage = Utility.GetString("#msgErrNotEnoughRights");
				Utility.ShowDialog(string.Empty, strMessage, MessageBoxButtons.OK);
				notifyIcon.Visible = false;
				this.Close();
			}
			catch (Exception)
			{
				string title = Utility.GetString("#msgTitleErrLoadingSettings");
				string strMessage = Utility.GetString("#msgErrLoadingSettings");

				Utility.ShowDialog(title, strMessage, MessageBoxButtons.OK);
				notifyIcon.Visible = false;
				this.Close();
			}
		}

		private void menuItemExit_Click(object sender, System.EventArgs e)
		{
			// Reports the network as up to the agent before exiting, then stops the timers so no
			// tick runs during shutdown. The tray icon goes while the message loop still runs:
			// Application.Exit leaves the form undisposed, and a tray icon left to its finalizer
			// (with a balloon shown) keeps the process from ending under Mono.
			networkHandler.UpdateAgent(true);
			StopTimers();
			notifyIcon.Visible = false;
			Utility.LogMessage(bVerbose,"#log_app_finished");
			Application.Exit();
		}

		/// <summary>
		/// Double-clicking the tray icon and the first menu item both open the backup console URL
		/// from State.
		/// </summary>
		private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
		{
			Utility.LaunchWebBrowser(state.BackupConsoleUrl);
		}

		private void menuItemLaunchApp_Click(object sender, System.EventArgs e)
		{
			Utility.LaunchWebBrowser(state.BackupConsoleUrl);
		}

		/// <summary>
		/// Processes are stopped only after the user confirms with OK; Cancel or closing the dialog
		/// does nothing.
		/// </summary>
		private void menuItemStopProcesses_Click(object sender, System.EventArgs e)
		{
			string title = Utility.GetString("#msgTitleStopProcesses");
			string message = Utility.GetString("#msgAskStopProcesses");
			DialogResult result = Utility.ShowDialog(title, message, MessageBoxButtons.OKCancel);
			if(result == DialogResult.OK)
				Utility.StopProcesses();
		}

		private void menuItemHelp_Click(object sender, System.EventArgs e)
		{
			Utility.LaunchWebBrowser(state.BackupConsoleHelpUrl);
		}

		/// <summary>
		/// The Stop item is enabled or disabled each time the menu opens, based on the process
		/// handler's latest poll.
		/// </summary>
		private void contextMenu_Popup(object sender, System.EventArgs e)
		{
			if(processHandler.ProcessesRunning == true)
				menuItemStopProcesses.Enabled = true;
			else
				menuItemStopProcesses.Enabled = false;
		}

		/// <summary>
		/// The dialog is modal, and it is disposed explicitly because a form shown with ShowDialog
		/// is not disposed when it closes.
		/// </summary>
		private void menuItemStatus_Click(object sender, System.EventArgs e)
		{
			DlgStatus dlg = new DlgStatus(currentStatusMessage, state.BackupConsoleUrl);
			dlg.ShowDialog();
			dlg.Dispose();
		}

		/// <summary>
		/// The timer is stopped so that a slow network check cannot queue more ticks, and it is
		/// restarted in finally; an exception from the handler still propagates, but the timer is
		/// already running again.
		/// </summary>
		private void timerNetwork_Tick(object sender, System.EventArgs e)
		{
			timerNetwork.Stop();

			try
			{
				networkHandler.MonitorNetworkStatus();
			}
			finally
			{
				timerNetwork.Start();
			}
		}

		/// <summary>
		/// Same stop, run, restart pattern as the network tick, driving the schedule handler at the
		/// State interval.
		/// </summary>
		private void timerSchedule_Tick(object sender, System.EventArgs e)
		{
			timerSchedule.Stop();
			try
			{
				scheduleHandler.HandleSchedule();
			}
			finally
			{
				timerSchedule.Start();
			}
		}

		/// <summary>
		/// Same pattern for the process poll, whose results feed ProcessesRunning, Backups and
		/// Restores, which the status methods read.
		/// </summary>
		private void timerProcesses_Tick(object sender, System.EventArgs e)
		{
			timerProcesses.Stop();
			try
			{
				processHandler.HandleProcesses();
			}
			finally
			{
				timerProcesses.Start();
			}
		}

		/// <summary>
		/// Same pattern for the backup status poll; Load also calls it directly with null
		/// arguments, which it never reads.
		/// </summary>
		private void timerBackupStatus_Tick(object sender, System.EventArgs e)
		{
			timerBackupStatus.Stop();
			try
			{
				backupStatusHandler.HandleAgentStatus();
			}
			finally
			{
				timerBackupStatus.Start();
			}
		}

		/// <summary>
		/// The watcher filters on writes to global.vvc and uses this form as its
		/// SynchronizingObject, so this handler runs on the UI thread, where touching the timers is
		/// allowed.
		/// </summary>
		private void globalVVCFileWatcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			if(e.ChangeType == System.IO.WatcherChangeTypes.Changed)
			{
				// When the reload fails, the error is logged and the method returns before
				// CheckNewSettings, so the network timer keeps its current state.
				int ret = settings.PowerSettings.load();
				if(ret != 0)
				{
					Utility.LogMessage(bVerbose, Utility.GetString("#msgErrLoadingSettings"));
					return;
				}

				Utility.LogMessage(bVerbose, Utility.GetString("#msgSettingsLoaded"));

				CheckNewSettings();
			}
		}
		#endregion

		#region Notifications Handlers

		/// <summary>
		/// Maps a notification status to the tray icon, the tooltip and the text shown by the
		/// status dialog. Icon index 0 is ready, 1 is offline and 2 is jobs running, matching the
		/// load order in LoadVendorIcons. Exceptions are only logged. A call from another thread,
		/// such as the agent event watcher's, runs on the form's thread: under Mono the tray icon
		/// fails when another thread changes it.
		/// </summary>
		public void SetNotificationStatus(NotificationStatus status)
		{
			try
			{
				// Invoke is synchronous, so a caller on another thread waits until the tray update
				// has finished.
				if(InvokeRequired)
				{
					Invoke(new NotificationHandler(SetNotificationStatus), status);
					return;
				}

				string title = Utility.GetString("#product_title");
				string message1 = string.Empty;
				string message2 = string.Empty;
				TooltipFormat format = TooltipFormat.SINGLE_LINE;
				Icon icon;

				switch (status)
				{
					// Leaves message1 empty, so the tooltip stays as it is; the backup status
					// handler decides what to report next, possibly through this same callback.
					case NotificationStatus.PROCESSES_FINISHED:
						this.backupStatusHandler.HandleProcessStatus();
						break;
					case NotificationStatus.AGENT_READY:
						// COMPLETED means the last pass found no job result to report. Any other
						// result, and running jobs, keep their own icon and tooltip instead of the plain
						// ready state.
						if(this.backupStatusHandler.Status != TORTEVIO.JobStatus.ResultType.COMPLETED || processHandler.ProcessesRunning) //Agent status lido com sucesso
							return;

						if(iconStatus != IconStatus.READY)
						{
							// A stopped network timer means CheckNewSettings turned detection off
							// and set NetworkUp to true, so this branch treats the network as up,
							// just like the next one.
							if (!timerNetwork.Enabled)
							{
								icon = icons[0] as Icon;
								if(icon != null)
								{
									notifyIcon.Icon = icon;
									message1 = Utility.GetString("#status_ready");
									iconStatus = IconStatus.READY;
								}
							}
							else if (settings.NetworkUp)
							{
								icon = icons[0] as Icon;		// status: ready
								if(icon != null)
								{
									notifyIcon.Icon = icon;
									message1 = Utility.GetString("#status_ready");
									iconStatus = IconStatus.READY;
								}
							}
							else
							{
								message1 = Utility.GetString("#status_agent_ready");
								message2 = Utility.GetString("#status_network_down");
								format = TooltipFormat.MULTIPLE_LINES;

								icon = icons[1] as Icon;		// status: offline
								if(icon != null)
								{
									notifyIcon.Icon = icon;
									iconStatus = IconStatus.NOT_READY;
								}
							}
						}
						break;
					// Unlike the other agent and job statuses, this case has no early return for
					// running jobs or earlier job results, so a lost agent connection is always
					// shown, with three tooltip variants depending on whether network detection is
					// on and whether the network is up.
					case NotificationStatus.AGENT_CONNECTION_FAILED:
						if (!timerNetwork.Enabled)
						{
							message1 = Utility.GetString("#status_agent_down");
						}
						else if (settings.NetworkUp)
						{
							message1 = Utility.GetString("#status_agent_down_1");
							message2 = Utility.GetString("#status_network_up");
							format = TooltipFormat.MULTIPLE_LINES;
						}
						else
						{
							message1 = Utility.GetString("#status_agent_down_1");
							message2 = Utility.GetString("#status_network_down");
							format = TooltipFormat.MULTIPLE_LINES;
						}
						SetIconStatus(IconStatus.NOT_READY, 1); // status: offline
						break;
					// Switches to the ready icon only when the agent process is running as well;
					// otherwise nothing changes, and the empty message keeps the old tooltip.
					case NotificationStatus.CONNECTED:
						if (backupStatusHandler.Status != TORTEVIO.JobStatus.ResultType.COMPLETED || processHandler.ProcessesRunning)
							return;

						if( (iconStatus != IconStatus.READY) && processHandler.AgentRunning)
						{
							icon = icons[0] as Icon;		// status: ready
							if(icon != null)
							{
								notifyIcon.Icon = icon;
								message1 = Utility.GetString("#status_ready");
								iconStatus = IconStatus.READY;
							}
						}
						break;
					// The first line depends on whether the agent process runs; the second line
					// always reports the network as down.
					case NotificationStatus.DISCONNECTED:
						if (backupStatusHandler.Status != TORTEVIO.JobStatus.ResultType.COMPLETED || processHandler.ProcessesRunning)
							return;

						if (!processHandler.AgentRunning)
						{
							message1 = Utility.GetString("#status_agent_down_1");
							message2 = Utility.GetString("#status_network_down");
							format = TooltipFormat.MULTIPLE_LINES;
						}
						else
						{
							message1 = Utility.GetString("#status_agent_ready");
							message2 = Utility.GetString("#status_network_down");
							format = TooltipFormat.MULTIPLE_LINES;
						}
						SetIconStatus(IconStatus.NOT_READY, 1); // status: offline
						break;
					// Has no early return, since running jobs take priority over every job-result
					// status.
					case NotificationStatus.PROCESSES_RUNNING:
						SetStatusProcesses();
						break;
                    // StatusLevel chooses between generic text and text naming the job; for any
                    // other level message1 stays empty, so the icon changes but the tooltip keeps
                    // its previous text.
                    case NotificationStatus.BACKUP_COMPLETED:
                        if (processHandler.ProcessesRunning)
                            return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_job_completed");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_job_completed_1"), backupStatusHandler.JobName);
								break;
						}
						SetIconStatus(IconStatus.READY, 0);
						break;
                    case NotificationStatus.BACKUP_FAILED:
                        if (processHandler.ProcessesRunning)
                            return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_job_failed");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_job_failed_1"), backupStatusHandler.JobName);
								break;
						}
						SetIconStatus(IconStatus.NOT_READY, 1);
						break;
                    case NotificationStatus.BACKUP_WITH_ERRORS:
                        if (processHandler.ProcessesRunning)
                            return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_job_with_errors");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_job_with_errors_1"), backupStatusHandler.JobName);
								break;
						}
						SetIconStatus(IconStatus.NOT_READY, 1);
						break;
                    // Uses only generic text, since this status never names a job.
                    case NotificationStatus.BACKUP_OVERDUE:
                        if (processHandler.ProcessesRunning)
                            return;

						message1 = Utility.GetString("#status_job_overdue");
						format = TooltipFormat.MULTIPLE_LINES;
						SetIconStatus(IconStatus.NOT_READY, 1);
						break;
                    case NotificationStatus.RESTORE_COMPLETED:
                        if (processHandler.ProcessesRunning)
                            return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_restore_completed");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_restore_completed_1"), backupStatusHandler.JobName);
								break;
						}
						format = TooltipFormat.MULTIPLE_LINES;
						SetIconStatus(IconStatus.READY, 0);
						break;
                    case NotificationStatus.RESTORE_FAILED:
                        if (processHandler.ProcessesRunning)
                            return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_restore_failed");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_restore_failed_1"), backupStatusHandler.JobName);
								break;
						}
						format = TooltipFormat.MULTIPLE_LINES;
						SetIconStatus(IconStatus.NOT_READY, 1);
						break;
                    case NotificationStatus.RESTORE_WITH_ERRORS:
                        if (processHandler.ProcessesRunning)
                            return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_restore_with_errors");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_restore_with_errors_1"), backupStatusHandler.JobName);
								break;
						}
						format = TooltipFormat.MULTIPLE_LINES;
						SetIconStatus(IconStatus.NOT_READY, 1);
						break;
                    case NotificationStatus.BACKUP_CANCELLED:
                        if (processHandler.ProcessesRunning)
							return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_job_cancelled");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_job_cancelled_1"), backupStatusHandler.JobName);
								break;
						}
						SetIconStatus(IconStatus.READY, 0);
						break;
                    case NotificationStatus.RESTORE_CANCELLED:
                        if (processHandler.ProcessesRunning)
							return;

						switch (backupStatusHandler.StatusLevel)
						{
							case LastStatusLevel.AGENT:
								message1 = Utility.GetString("#status_restore_cancelled");
								break;
							case LastStatusLevel.PROCESS_COMPLETED:
								message1 = string.Format(Utility.GetString("#status_restore_cancelled_1"), backupStatusHandler.JobName);
								break;
						}
						SetIconStatus(IconStatus.READY, 0);
						break;
                }

				// Only statuses that reach this point are recorded; the early returns leave
				// currentStatus unchanged.
				currentStatus = status;

				//Atualizando o tooltip.
				if(message1 != string.Empty)
				{
					currentStatusMessage = Utility.parseStatusMessage(message1, message2);
					notifyIcon.Text = Utility.parseTooltipMessage(title, message1, message2, format);
				}
			}
			catch (Exception exc)
			{
				Utility.LogMessage(bVerbose, exc.Message);
                return;
			}
		}

		/// <summary>
		/// Swaps the icon only when the state changes, so for example SetIconStatus(NOT_READY, 1)
		/// while already NOT_READY does nothing. When the entry is not an Icon, iconStatus stays as
		/// it was, so a later call tries again.
		/// </summary>
		private void SetIconStatus(IconStatus status, int iconIndex)
		{
			if(iconStatus != status)
			{
				Icon icon = icons[iconIndex] as Icon;
				if(icon != null)
				{
					notifyIcon.Icon = icon;
					iconStatus = status;
				}
			}
		}

		/// <summary>
		/// Job balloons clear the title so only the message shows; the shutdown-prevention balloon
		/// appends its own suffix to the product title. Failures are swallowed so a balloon error
		/// never breaks the caller. Like notifications, it runs on the form's thread.
		/// </summary>
		public void SetBalloonStatus(BalloonStatus status)
		{
			// The title is built before the try, so an exception from GetString here is not
			// swallowed by the catch below.
			string title = Utility.GetString("#product_title");
			string message = string.Empty;

			try
			{
				if(InvokeRequired)
				{
					Invoke(new BalloonHandler(SetBalloonStatus), status);
					return;
				}

				switch (status)
				{
					case BalloonStatus.PREVENT_SHUTDOWN:
						title = title + Utility.GetString("#balloon_title_prevent_shutdown");
						message = Utility.GetString("#balloon_message_prevent_shutdown");
						break;
					case BalloonStatus.PROCESS_STARTED:
						// The counts are read when the balloon is shown; backups take precedence,
						// so a start with both backups and restores running shows the backup
						// message.
						if(processHandler.Backups > 0)
						{
							title = "";
							message = Utility.GetString("#balloon_message_backup_started");
						}
						else if(processHandler.Restores > 0)
						{
							title = "";
							message = Utility.GetString("#balloon_message_restore_started");
						}
						else
						{
							title = "";
							message = Utility.GetString("#balloon_message_unknown_started");
						}
						break;
					case BalloonStatus.BACKUP_COMPLETED:
						title = "";
						message = Utility.GetString("#balloon_message_job_completed");
						break;
					case BalloonStatus.BACKUP_FAILED:
						title = "";
						message = Utility.GetString("#balloon_message_job_failed");
						break;
					case BalloonStatus.BACKUP_WITH_ERRORS:
						title = "";
						message = Utility.GetString("#balloon_message_job_with_errors");
						break;
					case BalloonStatus.BACKUP_OVERDUE:
						title = "";
						message = Utility.GetString("#balloon_message_job_overdue");
						break;
					case BalloonStatus.RESTORE_COMPLETED:
						title = "";
						message = Utility.GetString("#balloon_message_restore_completed");
						break;
					case BalloonStatus.RESTORE_FAILED:
						title = "";
						message = Utility.GetString("#balloon_message_restore_failed");
						break;
					case BalloonStatus.RESTORE_WITH_ERRORS:
						title = "";
						message = Utility.GetString("#balloon_message_restore_with_errors");
						break;
					case BalloonStatus.BACKUP_CANCELLED:
						title = "";
						message = Utility.GetString("#balloon_message_backup_cancelled");
						break;
					case BalloonStatus.RESTORE_CANCELLED:
						title = "";
						message = Utility.GetString("#balloon_message_restore_cancelled");
						break;
				}

				// A status that no case handles leaves the product title and an empty message;
				// ShowBalloonTip rejects empty text by throwing, and the catch then swallows that
				// exception, so no balloon appears.
				notifyIcon.BalloonTipTitle = title;
				notifyIcon.BalloonTipText = message;
				notifyIcon.ShowBalloonTip(Const.balloonTipTimeout);
			}
			catch(Exception){}
		}

		#region UTIL

		#region STATUS
		/// <summary>
		/// Picks the template from the counts: for example, 2 backups and 1 restore use
		/// #status_processes_running formatted with 2 and 1, while 3 backups and 0 restores use
		/// #status_backups_running with 3. When the network is down, a second line is added.
		/// </summary>
		private void SetStatusProcesses()
		{
			string title = Utility.GetString("#product_title");
			string message1 = string.Empty;
			string message2 = string.Empty;
			TooltipFormat format = TooltipFormat.MULTIPLE_LINES;

			int backups = processHandler.Backups;
			int restores = processHandler.Restores;

			if(backups > 0 && restores > 0)
			{
				if (settings.NetworkUp)
				{
					message1 = Utility.GetString("#status_processes_running");
					message1 = string.Format(message1, backups, restores);
				}
				else
				{
					message1 = Utility.GetString("#status_processes_running");
					message1 = string.Format(message1, backups, restores);
					message2 = Utility.GetString("#status_network_down");
				}
			}
			else if(backups > 0)
			{
				if (settings.NetworkUp)
				{
					message1 = Utility.GetString("#status_backups_running");
					message1 = string.Format(message1, backups);
				}
				else
				{
					message1 = Utility.GetString("#status_backups_running");
					message1 = string.Format(message1, backups);
					message2 = Utility.GetString("#status_network_down");
				}
			}
			else if(restores > 0)
			{
				if (settings.NetworkUp)
				{
					message1 = Utility.GetString("#status_restores_running");
					message1 = string.Format(message1, restores);

				}
				else
				{
					message1 = Utility.GetString("#status_restores_running");
					message1 = string.Format(message1, restores);

					message2 = Utility.GetString("#status_network_down");
				}
			}

			// With both counts at zero, message1 stays empty, so the tooltip keeps its old text
			// even though the icon below still switches to running.
			if(message1 != string.Empty)
			{
				currentStatusMessage = Utility.parseStatusMessage(message1, message2);
				notifyIcon.Text = Utility.parseTooltipMessage(title, message1, message2, format);
			}

			if(iconStatus != IconStatus.PROCESSES_RUNNING)
			{
				Icon icon = icons[2] as Icon;	// status: processes running
				if(icon != null)
				{
					notifyIcon.Icon = icon;
				}
			}
			// Unlike SetIconStatus, the state is set even when the icon entry is missing, so later
			// calls do not try to swap the icon again.
			iconStatus = IconStatus.PROCESSES_RUNNING;
		}

		#endregion

		#region SETTINGS
		/// <summary>
		/// DetectSeconds becomes the network poll period in milliseconds, so 30 gives 30000. Zero
		/// or less turns detection off: the network is treated as up, and the agent is told so,
		/// which is also how SetNotificationStatus reads a stopped network timer.
		/// </summary>
		private void CheckNewSettings()
		{
			if(settings.PowerSettings.DetectSeconds > 0)
			{
				this.timerNetwork.Interval = (int)settings.PowerSettings.DetectSeconds * 1000;
				this.timerNetwork.Start();
			}
			else
			{
				this.timerNetwork.Stop();
				this.settings.NetworkUp = true;
				this.networkHandler.UpdateAgent(true);
			}
		}
		#endregion

		#region CONTEXT MENU
		/// <summary>
		/// Loads the three vendor icons in the fixed ready, offline, running order that the icon
		/// indices rely on. Any exception, such as from an icon that fails to load, switches to the
		/// built-in images.
		/// </summary>
		private void LoadVendorIcons()
		{
			try
			{
				IntPtr hResource;
				TORTEVIO.Vendor.Vendor vendor = new TORTEVIO.Vendor.Vendor();

				// The vendor value is wrapped as an IntPtr and passed to LoadIcon as the resource
				// identifier.
				hResource = new IntPtr(vendor.vendorInfo52.nIconTrayReady);
				AddIcon(hResource);

				hResource = (System.IntPtr)vendor.vendorInfo52.nIconTrayDis;
				AddIcon(hResource);

				hResource = (System.IntPtr)vendor.vendorInfo52.nIconTrayRun;
				AddIcon(hResource);
			}
			catch (System.Exception )
			{
				LoadDefaultIcons();
			}
		}

		/// <summary>
		/// The list is cleared first because a failed vendor load can leave one or two vendor icons
		/// in it; the image list order then supplies indices 0 to 2.
		/// </summary>
		private void LoadDefaultIcons()
		{
			Bitmap bitmap;
			IntPtr hResource;
			icons.Clear();

			for(int i = 0; i < imageList.Images.Count; i++)
			{
				bitmap = imageList.Images[i] as Bitmap;

				hResource = bitmap.GetHicon();

				Icon icon = Icon.FromHandle(hResource);
				icons.Add(icon);
			}
		}

		/// <summary>
		/// Loads the vendor DLL on each call and frees it in finally, so the module is released
		/// even when loading the icon throws; the exception still reaches LoadVendorIcons.
		/// </summary>
		private void AddIcon(IntPtr hResource)
		{
			int hModule = 0;
			IntPtr hIcon = new IntPtr(0);
			try
			{
				hModule = TORTEVIO.Vendor.Vendor.LoadLibrary("VVVendor.dll");
				hIcon = new IntPtr(TORTEVIO.Vendor.Vendor.LoadIcon(hModule, hResource));

				Icon icon = Icon.FromHandle(hIcon);
				icons.Add(icon);
			}
			finally
			{
				Utility.FreeLibrary(new IntPtr(hModule));
			}
		}

		#endregion

		#region TIMERS
		/// <summary>
		/// Used on exit so that no tick runs while the application shuts down.
		/// </summary>
		private void StopTimers()
		{
			timerNetwork.Stop();
			timerSchedule.Stop();
			timerProcesses.Stop();
			timerBackupStatus.Stop();
		}

		/// <summary>
		/// Starts all four timers at whatever Interval each one currently holds.
		/// </summary>
		private void StartTimers()
		{
			timerNetwork.Start();
			timerSchedule.Start();
			timerProcesses.Start();
			timerBackupStatus.Start();
		}
		#endregion

		#region CONTEXT MENU LOCALIZATION
		/// <summary>
		/// Runs in the constructor after InitializeComponent, so these texts replace the
		/// resource-applied ones. The launch item falls back to the localized application name when
		/// the vendor gives none.
		/// </summary>
		private void localizeContextMenu()
		{
			string sMenuItem;
			if(vendorInfo.AppName != null && vendorInfo.AppName != string.Empty)
				sMenuItem = string.Format(Utility.GetString("#menu_item_launch_app"), vendorInfo.AppName);
			else
				sMenuItem = string.Format(Utility.GetString("#menu_item_launch_app"), Utility.GetString("#app_Name"));

			this.menuItemExit.Text = Utility.GetString("#menu_item_exit");
			this.menuItemHelp.Text = Utility.GetString("#menu_item_help");
			this.menuItemLaunchApp.Text = sMenuItem;
			this.menuItemStopProcesses.Text = Utility.GetString("#menu_item_stop_processes");
			this.menuItemStatus.Text = Utility.GetString("#menu_item_status");
		}

		/// <summary>
		/// Runs in Load once State exists; a menu item is disabled when its URL is null or empty,
		/// so its click handler never opens an empty URL.
		/// </summary>
		private void initializeContextMenu()
		{
			if(state.BackupConsoleUrl == null || state.BackupConsoleUrl == string.Empty)
				menuItemLaunchApp.Enabled = false;
			else
				menuItemLaunchApp.Enabled = true;

			if(state.BackupConsoleHelpUrl == null || state.BackupConsoleHelpUrl == string.Empty)
				menuItemHelp.Enabled = false;
			else
				menuItemHelp.Enabled = true;

		}
		#endregion
		#endregion

		#endregion

		#region Windows Message Handlers
		/// <summary>
		/// A false flag from the power handler withholds the message from the default procedure;
		/// the handler receives the message by reference and may set its result. The console opens
		/// after processing, once the reply is settled.
		/// </summary>
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			bool defWinProcFlag = true;
			bool launchWebBrowserFlag = false;

			switch(m.Msg)
			{
				case WM_QUERYENDSESSION:
					defWinProcFlag = powerMessageHandler.HandleMessage(ref m, ref launchWebBrowserFlag);
					break;
				case WM_POWERBROADCAST:
					bool suspendQueryEvent = false;

					// WParam is pointer-sized, and ToInt32 throws on a 64-bit value that does not
					// fit, so the conversion follows the process bitness before comparing with the
					// suspend-query code.
					if(IntPtr.Size == 4) //32bit
						suspendQueryEvent = m.WParam.ToInt32() == PBT_APMQUERYSUSPEND;
					else //64bit
						suspendQueryEvent = m.WParam.ToInt64() == PBT_APMQUERYSUSPEND;

					if(suspendQueryEvent)
						defWinProcFlag = powerMessageHandler.HandleMessage(ref m, ref launchWebBrowserFlag);

					break;
			}

			if(defWinProcFlag)
				base.WndProc(ref m);

			if(launchWebBrowserFlag)
				Utility.LaunchWebBrowser(state.BackupConsoleUrl);
		}
		#endregion

		#region OnResize event handler
		/// <summary>
		/// Any resize that leaves the form not minimized, including restore from minimized, sends it
		/// straight back to hidden. A resize of the minimized form is left alone: under Mono, hiding
		/// it again raises the next resize, without end.
		/// </summary>
		private void DlgMain_Resize(object sender, EventArgs e)
		{
			if(WindowState != FormWindowState.Minimized)
				hideDialog();
		}
		#endregion

		#region OnVisibleChanged event handler
		/// <summary>
		/// After startup, any attempt to show the form hides it again; before isLoaded is set, Load
		/// handles visibility itself.
		/// </summary>
		private void DlgMain_VisibleChanged(object sender, EventArgs e)
		{
			if(isLoaded && Visible == true)
				hideDialog();
		}
		#endregion

		/// <summary>
		/// Setting Visible to false raises VisibleChanged again, but Visible is then false, so the
		/// handler does not call back into this method.
		/// </summary>
		private void hideDialog()
		{
			WindowState = FormWindowState.Minimized;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ShowInTaskbar = false;
			Visible = false;
		}
	}
}
