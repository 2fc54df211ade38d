using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Samples
{
	/// <summary>
	/// The start of the setup program. The wait window runs on a thread of its own while the
	/// setup work runs on the main thread; the program ends when the window closes.
	/// </summary>
	public sealed class Setup
	{
		/// <summary>
		/// The samples' start page, and the configured page that replaces it, both relative to
		/// the samples folder.
		/// </summary>
		public const string ScaffoldingPage = "StartHere.htm";
		public const string ConfiguredPage = @"Setup\StartHere.htm";

		/// <summary>
		/// The address the Launch button opens.
		/// </summary>
		public const string SamplesUrl = "http://localhost/QuickStart/";

		/// <summary>
		/// Set by WaitWindow.InitializeComponent.
		/// </summary>
		public static WaitWindow waitWindow;

		/// <summary>
		/// Private so the class is used only through its static members.
		/// </summary>
		private Setup() {}

		/// <summary>
		/// Installs, or with /u removes, the samples' configuration.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			Thread windowThread = new Thread(new ThreadStart(WaitWindow.Start));
			windowThread.Start();
			// Waits until the window is shown and has the focus: Mono runs this thread's calls to the
			// window while it shows it, and a link made visible then breaks the window's first focus.
			while (waitWindow == null || !waitWindow.IsHandleCreated || !waitWindow.Focused)
				Thread.Sleep(100);

			bool install = args.Length == 0 || args[0].ToLower() != "/u";
			bool passed;
			try {
				if (install)
					passed = Install();
				else
					passed = Remove();
			}
			catch {
				passed = false;
			}
			// A step that cannot find the samples' Setup folder has asked the program to exit,
			// and that closed the window.
			if (!waitWindow.IsDisposed)
				Finish(install, passed);
			windowThread.Join();
		}

		/// <summary>
		/// Creates the virtual directories, installs the databases with the instance running as a
		/// process, then sets up the web.config, NetSamplePath, the register batch and the start
		/// page. Returns whether every step passed.
		/// </summary>
		public static bool Install()
		{
			bool passed = QuickStart.CreateVirtualDirectories(waitWindow);
			if (new DataBase("(local)\\NetSDK").SQLExists()) {
				try {
					DataBase.SqlServiceStop();
				}
				catch { }
				Process sqlServer = DataBase.SqlStart("NetSDK");
				passed = QuickStart.AddQuickStartDataBases(waitWindow) && passed;
				if (sqlServer != null) {
					sqlServer.Kill();
					sqlServer.WaitForExit();
				}
				DataBase.SqlServiceStart();
			}
			else
				passed = false;
			passed = QuickStart.SourceView() && passed;
			passed = QuickStart.AddNetSamplePath() && passed;
			QuickStart.RunRegisterBatch();
			passed = QuickStart.SwapScaffoldingPage(ConfiguredPage, ScaffoldingPage) && passed;
			return passed;
		}

		/// <summary>
		/// Removes the QuickStart virtual directory and NetSamplePath. Returns whether both passed.
		/// </summary>
		public static bool Remove()
		{
			bool passed = QuickStart.DeleteVirtualDirectories();
			return QuickStart.DeleteNetSamplePath() && passed;
		}

		/// <summary>
		/// Shows the finish screen: the result, the log link and Done, and after an install the
		/// samples' address with Launch.
		/// </summary>
		private static void Finish(bool install, bool passed)
		{
			waitWindow.Invoke(new WaitWindow.ChangeProgressMeter(waitWindow.ChangeProgressMeterStatus), new object[1] {100});
			waitWindow.Invoke(new WaitWindow.ChangeLabelText(waitWindow.ChangeTopLabelText),
				new object[1] {Tools.ReadResource(passed ? "Setup_Pass" : "Setup_Fail")});
			waitWindow.Invoke(new WaitWindow.ChangeVisibility(waitWindow.ChangeStatusLabelVisibility), new object[1] {false});
			waitWindow.Invoke(new WaitWindow.ChangeVisibility(waitWindow.ChangeProgressMeterVisibility), new object[1] {false});
			waitWindow.Invoke(new WaitWindow.ChangeVisibility(waitWindow.ChangeLogLabelVisibility), new object[1] {true});
			waitWindow.Invoke(new WaitWindow.ChangeVisibility(waitWindow.ChangeDoneButtonVisibility), new object[1] {true});
			if (install) {
				waitWindow.Invoke(new WaitWindow.ChangeLabelText(waitWindow.ChangeURLBoxText), new object[1] {SamplesUrl});
				waitWindow.Invoke(new WaitWindow.ChangeVisibility(waitWindow.ChangeURLBoxVisibility), new object[1] {true});
				waitWindow.Invoke(new WaitWindow.ChangeVisibility(waitWindow.ChangeLaunchButtonVisibility), new object[1] {true});
			}
			waitWindow.Invoke(new WaitWindow.ChangeCursor(waitWindow.ChangeWindowCursor), new object[1] {Cursors.Default});
		}
	}
}
