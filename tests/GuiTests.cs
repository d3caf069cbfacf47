/*
 * Drives the updater GUI, its options, licence and about forms, and the HTTP engine's proxy
 * handling, mostly by calling private members through the reflection helpers Call, Get and Set.
 * Several tests build an in-process UpdateEngineController the way Application Start does once a
 * licence exists, with a licence the test builds itself, and then check the tabs, the status label
 * and which menu items are enabled. The proxy test keeps a copy of proxy.xml and puts it back
 * afterwards. The remoting check runs in a separate AppDomain, because this process may already
 * hold the service's TCP channel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorneLix.Data.DatabaseAccess;
using LorneLix.Net;
using LorneLix.Net.Http;
using lornelix.UpdateEngine;
using lornelix.UpdateEngine.DataService;
using Xunit;
using static lornelix.Services.UpdateEngine.Tests.TestSupport;

namespace lornelix.Services.UpdateEngine.Tests
{
	public class GuiTests
	{
		/// <summary>
		/// What File > Application > Start does once LicenceRunner has a licence: here the test's own.
		/// </summary>
		private static UpdateEngineController StartBehindLicence(UpdaterGUI gui)
		{
			var engine = new UpdateEngineController();
			// The GUI's engine field is swapped for this new controller, so stopApplication and
			// Exit later act on the instance the test holds.
			Set(gui, "_UpdateEngine", engine);
			// Set before Referesh, so the status label reads "Running as application" rather than
			// a service state.
			gui.AsApplication = true;
			// Start adds the updater to updaterPlugins and then notifies subscribers, but the GUI
			// is not subscribed yet, so its tabs are built explicitly by CreateInterfaces below.
			engine.Start(new DataServiceUpdater(Licence(), new ApplicationSessionLogger()), "lornelix UpdateEngine");
			// Subscribing after Start means only later notifications, such as Stopped, reach the
			// GUI.
			engine.AddSubscribtion(gui);
			Call(gui, "CreateInterfaces");
			Call(gui, "Referesh");
			return engine;
		}

		private static string Status(UpdaterGUI gui) => Get<Label>(gui, "statusLabel").Text;

		private static bool Enabled(UpdaterGUI gui, string menuItem) => Get<MenuItem>(gui, menuItem).Enabled;

		/// <summary>
		/// Only direct children are read, joined with newlines, so an assertion can find a value in
		/// any top-level label but not in nested controls.
		/// </summary>
		private static string Texts(Control control) => string.Join("\n", control.Controls.Cast<Control>().Select(c => c.Text));

		/// <summary>
		/// Program.Main's remoting set-up, in a domain of its own: this process already has the service's channel.
		/// </summary>
		private static void SetupGuiRemoting()
		{
			// Statics are per AppDomain, so the new domain's Program has no logger until one is
			// set here.
			Set(typeof(Program), "_logger", Serilog.Log.Logger);
			Call(typeof(Program), "SetupRemoting");
			var channel = ChannelServices.RegisteredChannels.OfType<TcpChannel>().Single();
			// The channel URIs go back through domain data, because GetData in the parent domain
			// is the only way to read them after DoCallBack.
			AppDomain.CurrentDomain.SetData("uris", ((ChannelDataStore)channel.ChannelData).ChannelUris);
			ChannelServices.UnregisterChannel(channel);
		}

		[Fact]
		public void Start_ShowsTitleAndMenus_AndAfterIgnoreOnlyApplicationMode()
		{
			using (var gui = NewGui())
			{
				// The form is never shown, so its Load handler and the refresh are run by hand.
				Call(gui, "UpdaterGUI_Load", gui, EventArgs.Empty);
				Call(gui, "Referesh");

				Assert.Equal("lornelix UpdateEngine by lornelix - www.updater.example", gui.Text);
				Assert.Equal(new[] { "File", "Tools", "Help" }, gui.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
				// No service is running, so the status shows it as not detected and only
				// Application Start is enabled.
				Assert.Equal("Service not detected", Status(gui));
				Assert.True(Enabled(gui, "menuItem_Application_Start"));
				Assert.False(Enabled(gui, "menuItem_Application_Stop"));
				Assert.False(Enabled(gui, "menuItem_Service"));
			}
			// The channel that takes the engine's callbacks listens on this machine only.
			var domain = AppDomain.CreateDomain("GUI", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(SetupGuiRemoting);
				Assert.All((string[])domain.GetData("uris"), uri => Assert.StartsWith("tcp://127.0.0.1:", uri));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		[Fact]
		public void ApplicationStart_BehindTheLicence_AddsTheDataServiceTab()
		{
			using (var gui = NewGui())
			{
				StartBehindLicence(gui);

				// Single also asserts that exactly one tab page was created.
				var tab = Get<TabControl>(gui, "tabControl1").TabPages.Cast<TabPage>().Single();
				Assert.Equal("Data Service", tab.Text);
				Assert.Equal("Data Service is running", Texts(tab.Controls[0]));
				Assert.Equal("Running as application", Status(gui));
				Assert.False(Enabled(gui, "menuItem_Application_Start"));
				Assert.True(Enabled(gui, "menuItem_Application_Stop"));
				Assert.False(Enabled(gui, "menuItem_Service"));
			}
		}

		[Fact]
		public void ApplicationStop_RemovesTheTabs_StopsTheEngine_AndReturnsToServiceState()
		{
			using (var gui = NewGui())
			{
				var engine = StartBehindLicence(gui);
				// The updater is kept before stopping, because Stop clears updaterPlugins and the
				// test then checks the updater itself.
				var updater = (DataServiceUpdater)engine.updaterPlugins[0];

				Call(gui, "stopApplication");

				Assert.Empty(Get<TabControl>(gui, "tabControl1").TabPages);
				Assert.Empty(engine.updaterPlugins);
				Assert.False(updater.Running);
				Assert.False(gui.AsApplication);
				Assert.Equal("Service not detected", Status(gui));
				Assert.True(Enabled(gui, "menuItem_Application_Start"));
			}
		}

		[Fact]
		public void Exit_StopsTheInProcessEngine()
		{
			// Not in a using block, so Exit can run on a live form; the form is disposed
			// explicitly at the end.
			var gui = NewGui();
			var engine = StartBehindLicence(gui);
			var updater = (DataServiceUpdater)engine.updaterPlugins[0];

			Call(gui, "menuItem_Exit_Click", gui, EventArgs.Empty);

			Assert.Empty(engine.updaterPlugins);
			Assert.False(updater.Running);
			gui.Dispose();
		}

		[Fact]
		public void InternetSettingsChange_IsWrittenToProxyXml_AndReadBackAtStart()
		{
			// Run once to learn ConfigFilePath, so the file can be saved before the test writes to
			// it.
			Startup.InitialiseHttpEngine(null);
			var proxyXml = lornelix.Configuration.ConfigurationManager.ConfigFilePath;
			// A null copy means no file existed, so the finally block deletes the file rather than
			// restoring it.
			var saved = File.Exists(proxyXml) ? File.ReadAllText(proxyXml) : null;
			try
			{
				// The dialog's OK applies the change, then raises SettingsChanged.
				HttpEngine.DeserializeSettings("<HttpSettings><Mode>Manual</Mode><Host>proxy.test</Host><Port>3128</Port></HttpSettings>");
				Call(typeof(Startup), "HttpEngine_SettingsChanged", null, EventArgs.Empty, null);
				// The in-memory settings are cleared, so a Host seen after the next
				// InitialiseHttpEngine can only have come from proxy.xml.
				HttpEngine.DeserializeSettings(null);

				Startup.InitialiseHttpEngine(null);

				Assert.EndsWith("proxy.xml", proxyXml);
				Assert.Contains("<Host>proxy.test</Host>", HttpEngine.GetSettings());
			}
			finally
			{
				if (saved == null)
					File.Delete(proxyXml);
				else
					File.WriteAllText(proxyXml, saved);
				HttpEngine.DeserializeSettings(null);
			}
			// Yes to the restart question: with no service, that only refreshes, on the window's own thread.
			using (var gui = NewGui())
			{
				Thread changedOn = null;
				// Records which thread changes the label text, to show the refresh ran on the
				// thread that owns the window handle.
				Get<Label>(gui, "statusLabel").TextChanged += (s, e) => changedOn = Thread.CurrentThread;
				gui.Restartservice();
				// Pumps this thread's messages so the refresh can run here, giving up after ten
				// seconds.
				PumpUntil(() => changedOn != null);
				Assert.Same(Thread.CurrentThread, changedOn);
				Assert.Equal("Service not detected", Status(gui));
			}
		}

		[Fact]
		public void DatabaseConnectionSettings_SavesEachEdit_AndCancelRestoresTheSettingsFile()
		{
			// Started first, because the reads of DataAccessManager below rely on it.
			new DataServiceUpdater(Licence(), new ApplicationSessionLogger()).Start();
			var settingsFile = DataAccessManager.SettingsFile.FullName;
			var before = File.ReadAllText(settingsFile);
			var connectionString = DataAccessManager.DataSources[0].ConnectionString;
			using (var form = new OptionsForm(new ApplicationSessionLogger()))
			{
				Assert.True((bool)Call(form, "AddDataAccessManagerInterface"));
				var grid = Get<Panel>(form, "pnlDataAccessManager").Controls[0].Controls.OfType<DataGridView>().Single();

				// A new Guid makes the string unique, so finding it in the file proves this edit
				// was saved.
				var edited = "Data Source=" + Guid.NewGuid();
				((DataSource)((IList)grid.DataSource)[0]).ConnectionString = edited;

				// The edit reaches the settings file at once, before any OK or Cancel.
				Assert.Contains(edited, File.ReadAllText(settingsFile));
				Assert.True((bool)Call(form, "HasDataAccessManagerSettingsChanged"));

				Call(form, "btnCancel_Click", form, EventArgs.Empty);

				// Cancel must put back both the file text and the in-memory connection string
				// captured before the edit.
				Assert.Equal(before, File.ReadAllText(settingsFile));
				Assert.Equal(connectionString, DataAccessManager.DataSources[0].ConnectionString);
				Assert.False((bool)Call(form, "HasDataAccessManagerSettingsChanged"));
			}
		}

		[Fact]
		public void LicenseInformation_ShowsTheLicenceValues()
		{
			var licence = Licence();
			using (var form = new LicenseForm(Application.ProductName, licence.Product, licence.ProgramVersion, licence.RegisteredTo, licence.ExpiryDate.ToLongDateString(), licence.LicenceName))
			{
				var shown = Texts(form);
				// Each constructor argument has to appear in the text of some top-level control.
				foreach (var value in new[] { Application.ProductName, licence.Product, licence.ProgramVersion, licence.RegisteredTo, licence.ExpiryDate.ToLongDateString(), licence.LicenceName })
					Assert.Contains(value, shown);
			}
		}

		[Fact]
		public void About_ShowsProductVersionAndCompany_AndTheLicenceOrNone()
		{
			using (var none = new AboutBox(null))
			using (var loaded = new AboutBox(Licence()))
			{
				// With a null licence the box still shows product, version and company on separate
				// lines, plus a no-licence message.
				Assert.Contains("lornelix UpdateEngine\r\nVersion 1.0.0.0\r\nlornelix", Texts(none));
				Assert.Contains("No licence is loaded", Texts(none));
				Assert.Contains("Registered to: Test Registrant", Texts(loaded));
			}
		}

		[Fact]
		public void ContactSupportAndLogs_OpenTheSupportAddressAndTheCommonLogsFolder()
		{
			using (var gui = NewGui())
			{
				// Only the start is checked: the recipient, the subject with product name and
				// version, and the start of the body.
				Assert.StartsWith("mailto:support@updater.example?subject=lornelix UpdateEngine Support Request - Version 1.0.0.0&body=", (string)Call(gui, "GetMailTo"));
			}
			var logs = Startup.GetLogsDirectory();
			// The folder has to exist after GetLogsDirectory returns.
			Assert.True(Directory.Exists(logs));
			Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "lornelix", "lornelix UpdateEngine", "Logs"), logs);
		}

		[Fact]
		public void ProxyAskingForCredentials_RaisesCredentialsRequired_AndTheRequestIsRetriedWithThem()
		{
			// Port 0 lets the system pick a free loopback port, which is read back into the proxy
			// settings below.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Filled by the proxy task and read only after proxy.Wait returns, so the test never
			// reads it while the task is still adding to it.
			var authorisations = new List<string>();
			var proxy = Task.Run(() =>
			{
				// Answers 407 until a request brings credentials; any answer means the address was reached.
				for (var request = 0; request < 4; request++)
				{
					using (var client = listener.AcceptTcpClient())
					{
						var stream = client.GetStream();
						var reader = new StreamReader(stream);
						string line, authorisation = null;
						// Reads request headers up to the blank line that ends them, keeping any
						// Proxy-Authorization header.
						while (!string.IsNullOrEmpty(line = reader.ReadLine()))
							if (line.StartsWith("Proxy-Authorization:"))
								authorisation = line;
						authorisations.Add(authorisation);
						// Connection: close makes each retry a new connection, taken by the next
						// loop pass; at most four are served.
						var answer = Encoding.ASCII.GetBytes(authorisation == null
							? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
							: "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
						stream.Write(answer, 0, answer.Length);
						if (authorisation != null)
							return;
					}
				}
			});
			var asked = 0;
			EventHandler<CredentialsRequiredEventArgs> prompt = (s, e) =>
			{
				asked++;
				// The handler supplies credentials, which the engine is then expected to send to
				// the proxy.
				e.Credentials = new NetworkCredential("user", "secret");
			};
			HttpEngine.DeserializeSettings($"<HttpSettings><Mode>Manual</Mode><Host>127.0.0.1</Host><Port>{((IPEndPoint)listener.LocalEndpoint).Port}</Port></HttpSettings>");
			HttpEngine.CredentialsRequired += prompt;
			try
			{
				// The URL is never contacted directly: the manual proxy settings send the request
				// to the local listener.
				HttpEngine.EnsureValidHttpSettingsForUrls(new[] { "http://licence.updater.example/" }, null);
				Assert.True(proxy.Wait(10000));
			}
			finally
			{
				// The event is static, so the handler is removed to keep it from firing in later
				// tests.
				HttpEngine.CredentialsRequired -= prompt;
				listener.Stop();
			}
			// Exactly one prompt: the credentials supplied once are reused for the retry.
			Assert.Equal(1, asked);
			// The last request must carry the prompted user and password in the Basic scheme,
			// which sends them base64-encoded.
			Assert.Equal("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret")), authorisations.Last());
			// The user name is kept in the saved settings.
			Assert.Contains("<UserName>user</UserName>", HttpEngine.GetSettings());
			HttpEngine.DeserializeSettings(null);
		}

		[Fact]
		public void StatusCheckInterval_DoublesPerError_UpToFiveMinutes()
		{
			using (var gui = NewGui())
			{
				// The interval is two seconds times two to the error count: zero errors give 2 s,
				// one gives 4 s, three give 16 s, and ten would give 2048 s, which is capped at
				// five minutes.
				Assert.Equal(TimeSpan.FromSeconds(2), Call(gui, "GetStatusCheckSleepInterval", 0));
				Assert.Equal(TimeSpan.FromSeconds(4), Call(gui, "GetStatusCheckSleepInterval", 1));
				Assert.Equal(TimeSpan.FromSeconds(16), Call(gui, "GetStatusCheckSleepInterval", 3));
				Assert.Equal(TimeSpan.FromMinutes(5), Call(gui, "GetStatusCheckSleepInterval", 10));
			}
		}

		[Fact]
		public void FailedStatusPoll_CountsTheError_AndReArmsTheTimerWithTheBackoff()
		{
			using (var gui = NewGui())
			using (var timer = new System.Timers.Timer { AutoReset = false })
			{
				// AutoReset is off, so the timer fires only when CheckStatus re-arms it.
				Set(gui, "_serviceStatusMonitor", timer);
				// Mono has no service control manager: reading the status throws, as for a missing service.
				Set(gui, "_UpdateServiceController", new ServiceController(Properties.Settings.Default.ServiceName));

				// Reading the status fails, which should count an error and set the next interval.
				gui.CheckStatus();

				// Stopped first, so it cannot fire again while the assertions run.
				timer.Stop();
				var errors = Get<int>(gui, "_errorCount");
				Assert.InRange(errors, 1, 2);
				// The interval has to match whatever error count was reached: one error gives 4000
				// ms, two give 8000 ms.
				Assert.Equal(2000 * Math.Pow(2, errors), timer.Interval);
			}
		}
	}
}
