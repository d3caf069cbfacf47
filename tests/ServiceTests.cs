/*
 * Checks the Windows service: building it through TestSupport.Service publishes an
 * UpdateEngineController at the configured remoting location, which Published reaches as a proxy.
 * With no licence file, both OnStart and the console harness throw LicenceException and set the
 * exit code. One test starts an updater on the published engine and waits for a connected GUI to
 * add, then remove, its tab through the callbacks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorneLix.Licence;
using lornelix.UpdateEngine;
using lornelix.UpdateEngine.DataService;
using Xunit;
using static lornelix.Services.UpdateEngine.Tests.TestSupport;

namespace lornelix.Services.UpdateEngine.Tests
{
	public class ServiceTests
	{
		private static UpdateEngineController Published() =>
			(UpdateEngineController)Activator.GetObject(typeof(UpdateEngineController), Properties.Settings.Default.ServiceRemotingLocation);

		[Fact]
		public void RunAsService_PublishesTheEngine_WritesTheLogHeader_AndRefusesWithoutALicence()
		{
			var service = Service;
			// Reading a field through the proxy shows the engine can be reached.
			Assert.NotNull(Published().updaterPlugins);

			// The array is cast to object so it goes in as one argument instead of being spread
			// over params.
			var refusal = Assert.Throws<LicenceException>(() => Call(service, "OnStart", (object)new string[0]));

			Assert.Contains(".lic", refusal.Message);
			Assert.Equal(1359, service.ExitCode);
			var pid = Process.GetCurrentProcess().Id;
			// The newest log whose name ends in this process id is taken as this run's log.
			var file = Directory.GetFiles(Startup.GetLogsDirectory(), $"*_{pid}.txt").OrderBy(File.GetLastWriteTimeUtc).Last();
			var log = File.ReadAllText(file);
			Assert.Contains("Running " + Application.ProductName + " v", log);
			Assert.Contains("CommandLine: ", log);
			Assert.Contains("Environment: {", log);
			// No doubled braces may be left in the header after formatting.
			Assert.DoesNotContain("{{", log);
			Assert.Contains($"Process Id: {pid}", log);
			Assert.Contains("Service could not be started", log);
		}

		[Fact]
		public void ConsoleHarness_PromptsForEnter_ThenRefusesForTheLicence()
		{
			var service = Service;
			var output = new StringWriter();
			var input = Console.In;
			var console = Console.Out;
			// One newline answers the ENTER prompt, so OnStart runs and then throws.
			Console.SetIn(new StringReader(Environment.NewLine));
			Console.SetOut(output);
			try
			{
				Assert.Throws<LicenceException>(() => Call(service, "StartServiceConsole"));
			}
			finally
			{
				Console.SetIn(input);
				Console.SetOut(console);
			}
			Assert.Contains("Running Windows Service in Debug Console", output.ToString());
			Assert.Contains("Press ENTER to simulate start of service (OnStart)", output.ToString());
			Assert.Equal(1359, service.ExitCode);
		}

		[Fact]
		public void PublishedEngine_StartedBehindTheLicence_CallsTheConnectedGuiBack()
		{
			var service = Service;
			var remote = Published();
			// Connect shows a modal box when the engine cannot be reached, so reach it first.
			Assert.Empty(remote.updaterPlugins);
			using (var gui = NewGui())
			{
				Call(gui, "Connect");
				// Connected has to be true before the engine's callbacks can be expected.
				Assert.True(gui.Connected);
				var tabs = Get<TabControl>(gui, "tabControl1");

				remote.Start(new DataServiceUpdater(Licence(), new ApplicationSessionLogger()), "lornelix UpdateEngine");

				Assert.Single(remote.updaterPlugins);
				// Pumps this thread's messages for up to ten seconds while waiting for the
				// callback to add the tab.
				PumpUntil(() => tabs.TabPages.Count == 1);
				Assert.Equal("Data Service", tabs.TabPages[0].Text);

				remote.Stop();

				Assert.Empty(remote.updaterPlugins);
				PumpUntil(() => tabs.TabPages.Count == 0);
				Call(gui, "Disconnect");
			}
		}
	}
}
