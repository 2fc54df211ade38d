/*
 * Each test starts with Installed.Reset(), runs setup, then checks what it left behind in the log,
 * files, registry, database catalog and window controls. The first two tests run setup on a thread
 * from Installed.RunSetup, click a finish button and wait for that thread to end. The third runs
 * Setup.exe under mono as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Microsoft.Win32;
using Xunit;

namespace Samples.Tests
{
	/// <summary>
	/// The program as it starts: the install and /u runs, their finish screens and the log.
	/// </summary>
	public class SetupTests
	{
		/// <summary>
		/// The run takes no arguments. IIS detection fails here, yet the web.config and
		/// registration steps still pass and the top label shows the Setup_Fail text.
		/// </summary>
		[Fact]
		public void InstallConfiguresTheSamplesAndLaunchEndsTheProgram()
		{
			Installed.Reset();
			Thread main = Installed.RunSetup(new string[0]);

			string log = Installed.Log;
			Assert.Contains(Tools.ReadResource("IIS_Detect_Fail"), log);
			Assert.Contains(Tools.ReadResource("QS_Web_Config_Pass"), log);
			Assert.Contains(Tools.ReadResource("QS_Register_Bat_Pass"), log);
			Assert.Contains("member db_owner " + Environment.MachineName + "\\ASPNET", Installed.Catalog("SampleStore.mdf"));
			Assert.Contains(QuickStart.QuickStartDirectory, File.ReadAllText(Installed.File("QuickStart/web.config")));
			// The registry value and the path recorded in RegQS.ran must both equal the samples
			// directory.
			Assert.Equal(QuickStart.SamplesDirectory, Registry.LocalMachine.OpenSubKey(Installed.EnvironmentKey).GetValue("NetSamplePath"));
			Assert.Equal(QuickStart.SamplesDirectory, File.ReadAllText(Installed.File("Setup/RegQS.ran")).Trim());
			Assert.Equal(File.ReadAllText(Installed.File("Setup/StartHere.htm")), File.ReadAllText(Installed.File("StartHere.htm")));
			Assert.Equal(Tools.ReadResource("Setup_Fail"), Installed.Control("TopLabel").Text);
			Assert.Equal("http://localhost/QuickStart/", Installed.Control("URLBox").Text);
			Assert.False(Installed.Control("ProgressMeter").Visible);

			Installed.Click("LaunchButton");
			// Join returns false if the thread still runs after 10 seconds, which fails the test.
			Assert.True(main.Join(10000), "the program ends");
		}

		[Fact]
		public void RemoveDeletesNetSamplePathAndDoneEndsTheProgram()
		{
			Installed.Reset();
			// The variable is set both in the machine's stored variables and in this process, so
			// /u has a value to remove.
			Tools.SetEnvironmentVariable("NetSamplePath", QuickStart.SamplesDirectory);
			// Windows hands a program started after the install the machine's variables.
			Environment.SetEnvironmentVariable("NetSamplePath", QuickStart.SamplesDirectory);
			Thread main = Installed.RunSetup(new string[] {"/u"});

			Assert.Null(Registry.LocalMachine.OpenSubKey(Installed.EnvironmentKey).GetValue("NetSamplePath"));
			Assert.Contains(Tools.ReadResource("QS_NetSamplePath_Remove_Pass"), Installed.Log);
			Assert.Contains(Tools.ReadResource("IIS_Detect_Fail"), Installed.Log);
			// With LaunchButton hidden, DoneButton is the button that ends the run.
			Assert.False(Installed.Control("LaunchButton").Visible);

			Installed.Click("DoneButton");
			Assert.True(main.Join(10000), "the program ends");
		}

		[Fact]
		public void WithoutSdkInstallRootSetupStops()
		{
			Installed.Reset();
			// The key is opened writable (true) so the value can be deleted.
			using (RegistryKey netKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", true)) {
				netKey.DeleteValue("sdkInstallRoot");
			}
			// A process of its own: in this one, earlier runs' windows keep the exit from ending the
			// window's thread.
			Process setup = Process.Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"));

			Assert.True(setup.WaitForExit(60000), "the program ends by itself");
			// Setup stops on its own with exit code 0 and creates no SampleStore database.
			Assert.Equal(0, setup.ExitCode);
			Assert.DoesNotContain("SampleStore", Installed.Catalog("databases.txt"));
		}
	}
}
