using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Samples.Tests
{
	/// <summary>
	/// A scratch copy of the stand-in samples and SQL Server, laid as their installers would lay
	/// them: the samples tree and the SQL Server data in a folder of this test run, and their
	/// registry values in a Mono registry of its own.
	/// </summary>
	internal static class Installed
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "SetupTests" + System.Diagnostics.Process.GetCurrentProcess().Id);
		public const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
		public const string SqlSetupKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\NetSDK\Setup";
		public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
		public static readonly string SqlData = Path.Combine(Root, Path.Combine("sql", "Data"));

		static Installed()
		{
			// Read by Mono at the first registry access, which comes after this.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			// Read when SqlClient makes its integrated login token, here and in osql.
			Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(Stubs, "ntlm_user"));
		}

		/// <summary>
		/// Lays a fresh copy of the samples and an empty SQL Server catalog, writes their registry
		/// values and clears NetSamplePath.
		/// </summary>
		public static void Reset()
		{
			if (Directory.Exists(Path.Combine(Root, "sdk")))
				Directory.Delete(Path.Combine(Root, "sdk"), true);
			// Connections kept from a stand-in server that an earlier test ended are dead.
			SqlConnection.ClearAllPools();
			if (Directory.Exists(SqlData))
				Directory.Delete(SqlData, true);
			Directory.CreateDirectory(SqlData);
			RegistryKey sql = Registry.LocalMachine.CreateSubKey(SqlSetupKey);
			sql.SetValue("SQLPath", Path.Combine(Stubs, "bin"));
			sql.SetValue("SQLDataRoot", Path.GetDirectoryName(SqlData));
			// Closing writes the key out for the stand-in server, which reads it at its start.
			sql.Close();
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\80\Tools\ClientSetup").SetValue("SQLPath", Path.Combine(Stubs, "bin"));
			Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples"), Path.Combine(Root, Path.Combine("sdk", "Samples")));
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework").SetValue("sdkInstallRoot", Path.Combine(Root, "sdk"));
			Registry.LocalMachine.CreateSubKey(EnvironmentKey).DeleteValue("NetSamplePath", false);
			Environment.SetEnvironmentVariable("NetSamplePath", null);
		}

		public static string File(string relativePath)
		{
			return Path.Combine(QuickStart.SamplesDirectory, relativePath);
		}

		public static string Catalog(string file)
		{
			string path = Path.Combine(SqlData, file);
			return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
		}

		public static string Log
		{
			get { return System.IO.File.ReadAllText(File("Setup/log.txt")); }
		}

		/// <summary>
		/// Starts Setup.Main on a thread of its own, as the program starts, and waits for its
		/// finish screen, whose last change gives the cursor back.
		/// </summary>
		public static Thread RunSetup(string[] args)
		{
			Setup.waitWindow = null;
			Thread main = new Thread(new ParameterizedThreadStart(RunMain));
			main.Start(args);
			for (int i = 0; i < 600 && !(Setup.waitWindow != null && Setup.waitWindow.IsHandleCreated && Setup.waitWindow.Cursor == Cursors.Default); i++)
				Thread.Sleep(100);
			Assert.True(Control("DoneButton").Visible, "the finish screen shows");
			return main;
		}

		public static Control Control(string name)
		{
			return (Control)typeof(WaitWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Setup.waitWindow);
		}

		/// <summary>
		/// Clicks a button of the wait window on the window's own thread.
		/// </summary>
		public static void Click(string button)
		{
			Setup.waitWindow.Invoke(new MethodInvoker(((Button)Control(button)).PerformClick));
		}

		private static void RunMain(object args)
		{
			Setup.Main((string[])args);
		}

		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				System.IO.File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(from))
				Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
		}
	}
}
