/*
 * Runs a single-instance tray application. A named system mutex decides whether this process is
 * the first; if so, it builds paths under the user's local application data folder, reads desktop
 * settings, creates the tray context and a Server, then loads or creates its config, starts it,
 * and pumps messages until exit. A one-second UI timer drives the server's TimeCheck, and
 * UpdateSysTray maps server state to the tray icon and tooltip. After the loop ends it stops the
 * timer and server, logs, and hides the tray icon; a second instance only shows an error box.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Drawing;

namespace ZalraTor.AtouchProxy
{
	static class Program
	{
		#region definations - filenames

		private const string DEF_CONFIG_FILENAME = "AtouchProxyConfig.xml";

		private const string DEF_LOG_FILENAME = "AtouchProxyLog";

		private const string DEF_DESKTOP_FILENAME = "AtouchProxyDesktop.xml";

		#endregion

		#region globals
		
		internal static Log LOG = new Log();

		internal static APContext appctx = null;

		internal static Server SRV = null;

		internal static System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

		internal static string AppPath = null;
		internal static string AppConfig = null;
		internal static string AppLog = null;

		internal static Desktop AppSettings = null;

		#endregion
		
		#region private data

		private static Mutex sync = null;

		#endregion

		#region public global functions

		[STAThread]
		static void Main(string[] args)
		{
			bool createNew;
			bool transparent = false;

			// createNew is true only when this call created the named mutex. The process does not
			// own it yet, which Lock relies on.
			sync = new Mutex(false, "ZalratorAtouchProxySyncMutex", out createNew);
			
			foreach(string arg in args)
			{
				// Only these exact switches are recognized; any other argument is ignored.
				if (arg == "-T" || arg == "--transparent-mode") { transparent = true; }
			}

			if (createNew)
			{
				AppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.None);
				AppPath = Path.Combine(AppPath, "AtouchProxy");
				// Checked before CreateDirectory, so a missing folder marks a first run and later
				// selects FirstStart instead of ReadFromFile.
				bool firstTime = !Directory.Exists(AppPath);
				
				// Any failure to create the folder is swallowed here.
				try { Directory.CreateDirectory(AppPath); } catch { }

				AppConfig = Path.Combine(AppPath, DEF_CONFIG_FILENAME);
				AppLog = Path.Combine(AppPath, DEF_LOG_FILENAME);
				
				LOG.Init();

				AppSettings = new Desktop(Path.Combine(AppPath, DEF_DESKTOP_FILENAME));
				AppSettings.Read();

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				// The context must exist before UpdateSysTray, which does nothing while appctx is
				// null.
				appctx = new APContext();

				SRV = new Server(transparent);
				if (firstTime)
				{
					SRV.FirstStart(AppConfig);
				}
				else
				{
					SRV.ReadFromFile(AppConfig, true);
				}

				SRV.Start();

				UpdateSysTray();

				// A Windows Forms timer ticks on the UI thread, so TimeCheck runs only while
				// Application.Run is pumping messages.
				timer.Interval = 1000;
				timer.Tick += new EventHandler(timer_Tick);
				timer.Start();
				
				// Blocks until Application.Exit, for example from the tray Exit item.
				Application.Run(appctx);

				// The timer is stopped before the server is stopped and cleared, so no tick runs
				// against it.
				timer.Stop();
				SRV.Stop();
				SRV = null;

				LOG.Write(Log.LogCategory.lgtInfo, Properties.Resources.infoStop);

				appctx.Exit();
			}
			else
			{
				MessageBox.Show(Properties.Resources.errDuplRun, Properties.Resources.txtAppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			// Reached on both paths, so the mutex handle is released either way.
			sync.Dispose();
			sync = null;
		}

		internal static void Lock()
		{
			// Blocks until this thread owns the named mutex, which other processes share by name.
			// Pair each call with Unlock on the same thread, since ReleaseMutex throws if the
			// caller does not own it.
			sync.WaitOne();
		}

		internal static void Unlock()
		{
			sync.ReleaseMutex();
		}

		internal static void UpdateSysTray()
		{
			if ((appctx != null) && (SRV != null))
			{
				// File and communication errors get their own tooltip; any other non-OK state
				// falls to the generic error text.
				switch (SRV.State)
				{
					case Server.ServerState.ssOK:
						appctx.trayIcon.Icon = Properties.Resources.SysTrayIcon;
						appctx.trayIcon.Text = Properties.Resources.trayTextOK;
						break;
					case Server.ServerState.ssFileIO:
					case Server.ServerState.ssFileStructure:
						appctx.trayIcon.Icon = Properties.Resources.SysTrayErrorIcon;
						appctx.trayIcon.Text = Properties.Resources.trayTextErrFile;
						break;
					case Server.ServerState.ssSocket:
					case Server.ServerState.ssAddress:
						appctx.trayIcon.Icon = Properties.Resources.SysTrayErrorIcon;
						appctx.trayIcon.Text = Properties.Resources.trayTextErrComm;
						break;
					default:
						appctx.trayIcon.Icon = Properties.Resources.SysTrayErrorIcon;
						appctx.trayIcon.Text = Properties.Resources.trayTextErr;
						break;
				}
			}
		}

		#endregion

		#region private static functions

		private static void timer_Tick(object sender, EventArgs e)
		{
			if (SRV != null)
			{
				SRV.TimeCheck();
			}
		}

		#endregion
	}

	#region internal APContext class (Application Context)

	internal class APContext : ApplicationContext
	{
		public NotifyIcon trayIcon = null;
		protected ContextMenuStrip trayMenu = null;
		private MainForm mainForm = null;

		#region public

		public APContext()
		{
			// With no main form, closing a window does not end Application.Run; only
			// Application.Exit does.
			MainForm = null;

			trayMenu = new ContextMenuStrip();

			ToolStripItem mitem = trayMenu.Items.Add(Properties.Resources.menuOpen, null, _Show);
			// Open is shown bold, and double-clicking the icon also invokes _Show.
			mitem.Font = new Font(mitem.Font, FontStyle.Bold);
			trayMenu.Items.Add(new ToolStripSeparator());
			trayMenu.Items.Add(Properties.Resources.menuExit, null, _Exit);
			trayMenu.Name = "contextMenu";
			trayMenu.Size = new System.Drawing.Size(199, 54);

			trayIcon = new NotifyIcon();
			trayIcon.Icon = Properties.Resources.SysTrayIcon;
			trayIcon.Visible = true;
			trayIcon.BalloonTipIcon = ToolTipIcon.Info;
			trayIcon.BalloonTipText = Properties.Resources.trayTipText;
			trayIcon.BalloonTipTitle = Properties.Resources.trayTipTitle;
			trayIcon.ContextMenuStrip = trayMenu;
			trayIcon.Text = Properties.Resources.trayTextOK;
			trayIcon.DoubleClick += new EventHandler(_Show);
		}

		internal void Exit()
		{
			trayIcon.Visible = false;
		}

		#endregion

		#region private

		private void _Show(Object sender, EventArgs e)
		{
			// Keeps at most one window. FormClosed resets the field, so the next open builds a
			// fresh form.
			if(mainForm == null)
			{
				mainForm = new MainForm();
				mainForm.FormClosed += new FormClosedEventHandler(mainForm_FormClosed);
				mainForm.Fill(true, null);
				mainForm.Show();
			}
			else
			{
				mainForm.Focus();
			}
		}

		private void mainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			mainForm = null;
		}

		private void _Exit(Object sender, EventArgs e)
		{
			trayIcon.Visible = false;
			// Returns control to Main after Application.Run, which then performs the shutdown
			// steps.
			Application.Exit();
		}

		#endregion
	}

	#endregion
}
