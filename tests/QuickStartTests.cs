/*
 * Each test lays fresh samples with Installed.Reset and breaks one input a configuration step
 * reads. It then checks the step's result and what the step leaves in the setup log or the samples
 * folder.
 */
using System;
using System.IO;

using Xunit;

namespace Samples.Tests
{
	/// <summary>
	/// The error paths that the samples' configuration steps rest on.
	/// </summary>
	public class QuickStartTests
	{
		[Fact]
		public void SourceViewFailsWithoutItsWebConfigNode()
		{
			Installed.Reset();
			File.WriteAllText(Installed.File("QuickStart/web.config"), "<configuration><system.web /></configuration>");

			Assert.False(QuickStart.SourceView());
			Assert.Contains(Tools.ReadResource("QS_Web_Config_Fail"), Installed.Log);
		}

		[Fact]
		public void SwapScaffoldingPageFailsWithoutItsSource()
		{
			Installed.Reset();
			File.Delete(Installed.File("Setup/StartHere.htm"));

			Assert.False(QuickStart.SwapScaffoldingPage(Setup.ConfiguredPage, Setup.ScaffoldingPage));
			Assert.Contains(Tools.ReadResource("SDK_Scaffolding_Fail"), Installed.Log);
			// When the configured page is missing, the start page in the samples folder keeps its
			// unconfigured text.
			Assert.Contains("not configured", File.ReadAllText(Installed.File("StartHere.htm")));
		}

		[Fact]
		public void RunRegisterBatchSkipsAMissingBatch()
		{
			Installed.Reset();
			File.Delete(Installed.File("Setup/RegQS.bat"));

			QuickStart.RunRegisterBatch();
			// The absence of log.txt shows that the step wrote nothing, not even a failure line.
			Assert.False(File.Exists(Installed.File("Setup/log.txt")));
		}
	}
}
