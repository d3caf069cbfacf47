using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LorneLix;
using lornelix.Configuration;
using LorneLix.Licence;
using LorneLix.Net.Http;
using lornelix.UpdateEngine;
using lornelix.UpdateEngine.DataService;
using Serilog;
using Serilog.Core;
using Serilog.Configuration;
using Serilog.Formatting.Compact;
using System.Windows.Forms;
using Newtonsoft.Json;
using Serilog.Sinks.File.Header;
using LorneLix.Net;
using Serilog.Debugging;
using File = System.IO.File;

namespace lornelix.Services.UpdateEngine
{
	public class Startup
	{
		public static readonly ApplicationSessionLogger ApplicationSessionLogger = new ApplicationSessionLogger();
		private static object _lock = new object();
		private static string CommonAppDataPath;
		private static volatile ILogger _logger = Log.ForContext<Startup>();

		public static int CallsToSetupLogging = 0;

		static Startup()
		{
			CommonAppDataPath = Directory.GetParent(Application.CommonAppDataPath).ToString();
			CommonAppDataPath = Directory.GetParent(CommonAppDataPath).ToString();
			CommonAppDataPath += "\\Common\\";
			if (Directory.Exists(CommonAppDataPath) == false)
				Directory.CreateDirectory(CommonAppDataPath);
		}

		/// <summary>
		/// Call this ASAP after program start.
		/// This will configure the HttpEngine with the saved settings
		/// and register the updater to monitor changes made to the settings in the configuration
		/// file.
		/// </summary>
		/// <param name="mainUi">This is a window to use as popup dialog owner, this parameter can be null.</param>
		/// <exception cref="UnauthorizedAccessException">
		/// The caller does not have the required permission.
		/// </exception>
		public static void InitialiseHttpEngine(IServiceManager mainUi)
		{
			// HttpEngine requires our settings file path set first.
			ConfigurationManager.ConfigFilePath = CommonAppDataPath + "proxy.xml";
			string httpSettings;
			try
			{
				httpSettings = ConfigurationManager.ReadSetting("HttpSettings");
			}
			catch (Exception ex)
			{
				Startup._logger.Warning(ex, "Failed to read HttpSettings, using defaults.");
				httpSettings = null;
			}
			Startup._logger.Information("Loading HTTPEngine Settings");
			// Deserialize first.
			HttpEngine.DeserializeSettings(httpSettings);

			HttpEngine.SettingsChanged += (s, e) => HttpEngine_SettingsChanged(s, e, mainUi);

			if (mainUi != null)
			{
				// Handle requests for credentials (use owner as parent)
				HttpEngine.CredentialsRequired += (s, e) => HttpEngine_CredentialsRequired(s, e, mainUi);

				// Test what settings we wrote above, if these fail, then settings dialog will popup.
				HttpEngine.EnsureValidHttpSettingsForUrls(GetTestURLsForez2Update(), mainUi);
			}
		}

		/// <summary>
		/// Provides test target URLs that the HttpEngine can use to try and figure out if the
		/// settings we have are valid or not.
		/// </summary>
		/// <returns>The licence service and configuration service URLs.</returns>
		private static IEnumerable<string> GetTestURLsForez2Update()
		{
			return new List<string> { LicenceManager.LicenceServiceUrl, ConfigurationManager.ConfigurationServiceUrl };
		}

		/// <summary>
		/// Called when a request made via the HttpEngine wants to get credentials.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">The event data.</param>
		/// <param name="mainUi">This is a window to use as popup dialog owner, this parameter can be null.</param>
		private static void HttpEngine_CredentialsRequired(object sender, CredentialsRequiredEventArgs e, IWin32Window mainUi)
		{
			HttpEngine.HandleCredentialsRequiredEvent(e, mainUi);
		}

		/// <summary>
		/// If the HttpEngine settings change, as a result of the user changing them, or the system
		/// detecting a change in system config that could affect us, this method handles that event
		/// and stores the settings to the configuration file.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">The event data.</param>
		/// <param name="mainUi">This is a window to use as popup dialog owner, this parameter can be null.</param>
		private static void HttpEngine_SettingsChanged(object sender, EventArgs e, IServiceManager mainUi)
		{
			//ConfigurationManager.ConfigFilePath not set after restart, therefore its value is NULL (Exception Thrown if its value is NULL).
			// HttpEngine requires our settings file path set first.
			lornelix.Configuration.ConfigurationManager.ConfigFilePath = CommonAppDataPath + "proxy.xml";

			// Get the settings as a serialized form so we can save it.
			string serialized = HttpEngine.GetSettings();

			// Save the settings.
			ConfigurationManager.WriteSetting("HttpSettings", serialized);

			//Issue: ez2update doesn't care updated proxy settings
			//Solution: prompt user to restart, not direct restart service
			if (mainUi != null)
			{
				if (MessageBox.Show(mainUi, "Proxy settings changes will not take effect until the service is restarted, do you want to restart the service now?", "Restart?", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					mainUi.Restartservice();
				}
			}
		}

		public static string GetLogsDirectory()
		{
			string logsDirectory = Path.Combine(AssemblyHelpers.GetCommonApplicationDataDirectory(), "Logs");

			if (!Directory.Exists(logsDirectory))
			{
				Directory.CreateDirectory(logsDirectory);
			}

			return logsDirectory;
		}

		[Conditional("DEBUG")]
		private static void InitialiseSerilogSelfLog()
		{
			var logsDir = Startup.GetLogsDirectory();
			string path;

			int? attempt = null;
			do
			{
				var filenameTemplate = attempt.HasValue ? $"serilog_{attempt}.txt" : "serilog.txt";
				attempt = (attempt ?? 0) + 1;
				path = Path.Combine(logsDir, filenameTemplate);
				try
				{
					StreamWriter sw = File.CreateText(path);
					SelfLog.Enable(TextWriter.Synchronized(sw));
					return;
				}
				catch (Exception)
				{
					// throw away, lets try another file name
				}
			}
			while (true);

		}

		public static ILogger SetupLogging(string productName)
		{


			lock (_lock)
			{
				CallsToSetupLogging++;

				ApplicationSessionLogger sessionLogger = ApplicationSessionLogger;

				// Store application version as log header.
				sessionLogger.AddLogFileHeader("ApplicationVersionInfo", "Running " + productName + " v" + Application.ProductVersion);
				sessionLogger.AddLogFileHeader("CommandLine", $"CommandLine: {Environment.CommandLine}");
				// ReSharper disable once RedundantStringFormatCall
				var environmentString = JsonConvert.SerializeObject(EnvironmentAnalyticsDto.Instance.Value, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None }).Replace("{","{{").Replace("}","}}"); //we need to ensure that we don't interpret the string as a format specifier.;
				sessionLogger.AddLogFileHeader("Environment", $"Environment: {environmentString}");
				sessionLogger.AddLogFileHeader("Process Id", $"Process Id: {Process.GetCurrentProcess().Id}");

				string logFilename = $"{productName}_{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss}_{Process.GetCurrentProcess().Id}.txt";

				Logger logger = new LoggerConfiguration()
					// Write everything asynchronously.
					.WriteTo.Async(l =>
					{
						// Everything from Information up goes to the log file.
						l

							.File(new CompactJsonFormatter(null), Path.Combine(Startup.GetLogsDirectory(), logFilename),
								restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
								fileSizeLimitBytes: 5 * 1024 * 1024,
								buffered: true,
								flushToDiskInterval: TimeSpan.FromSeconds(2),

								rollOnFileSizeLimit: true,
								retainedFileCountLimit: 100,
								hooks: new HeaderWriter(sessionLogger.GetFileHeader))
							;
					},
						bufferSize: 10000,
						blockWhenFull: true
						)
					.CreateLogger();

				// put static reference in for any other new code to grab.
				Log.Logger = logger;

				_logger = logger.ForContext<Startup>();

				return logger;
			}
		}
	}
}
