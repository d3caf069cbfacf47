using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LorneLix;
using lornelix.Configuration;
using LorneLix.Data.DatabaseAccess;
using LorneLix.Licence;
using LorneLix.Licence.Persistance;
using LorneLix.Net.Http;
using lornelix.UpdateEngine;
using lornelix.UpdateEngine.DataService;
using Serilog;
using Serilog.Core;

namespace lornelix.Services.UpdateEngine
{
	public class UpdaterService : ServiceBase
	{

		/// <summary>
		/// The service logger, set up on first use through Startup.SetupLogging.
		/// </summary>
		private static ILogger _logger;

		public static ILogger Logger
		{
			get
			{
				if (_logger == null)
				{
					lock (_lock)
					{
						if (_logger == null)
						{
							_logger = Startup.SetupLogging(Application.ProductName);
						}
					}
				}
				return _logger;
			}
		}

		private static object _lock = new object();

        private Task startupTask;
		private CancellationTokenSource cancelProcessingTokenSource;

		protected ILicenceManager _LicenceManager;
		protected UpdateEngineController _UpdateEngine;
		private static readonly int EXITCODE_INTERNAL_ERROR = 1359;

		private System.Runtime.Remoting.ObjRef _controllerobjrefWellKnown;
		private TcpChannel tcpChannel;

		private System.ComponentModel.Container components = null;

		#region ** Implementation **

		public static void Main()
		{
            Logger.Information("Main Entry Point. Creating and Running Service.");

            UpdaterService myService = new UpdaterService();
			var args = Environment.GetCommandLineArgs();
			if (args.Any(x => x.Equals("/Console", StringComparison.OrdinalIgnoreCase)))
			{
				myService.StartServiceConsole();
			}
			else
			{
				ServiceBase[] ServicesToRun;
				ServicesToRun = new ServiceBase[]
										{
											myService
										};
				Run(ServicesToRun);
			}
		}

		public UpdaterService()
		{
			Logger.Information("Creating new instance of UpdaterService");
			AutoLog = true;
			this.ServiceName = lornelix.Services.UpdateEngine.Properties.Settings.Default.ServiceName;

			// Configure .NET Remoting Channel
			SetupRemoting();
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Logger.Information("Disposing UpdaterService");

				if (components != null)
				{
					components.Dispose();
				}

				try
				{
					DisconnectRemoting();
				}
				catch (Exception e)
				{
					Logger.Fatal(e, "Failed to disconnect Remoting");
				}

				// Tell Log to close any resources that it is using (eg database connections)
				(Logger as IDisposable)?.Dispose();
				_logger = null;
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			Logger.Information("Starting UpdaterService");

			try
			{
				RequestAdditionalTime(120000);  //2 minutes
			}
			catch (Exception x)
			{
				Logger.Warning(x, "Unable to request additional time. [{0}] occurred during request.", x.GetType().Name);
			}

			try
			{
				SetupLicence();

				// the startup process runs asynchronously, and this code will immediately report
				// success, so we need to do any critical checks we want to happen and fail
				// synchronously first.
				_LicenceManager.AssertHasValidLocalLicence();

				// Start off a task to do all the startup work.
				cancelProcessingTokenSource?.Cancel();

				// The processing cancellation token is used to cancel the Task when processing is to stop
				cancelProcessingTokenSource = new CancellationTokenSource();
				var processingCancellationToken = cancelProcessingTokenSource.Token;

				startupTask = Task.Factory.StartNew(() => CoreStartup(processingCancellationToken), processingCancellationToken);
			}
			catch (Exception ex)
			{
				Logger.Fatal(ex, "Service could not be started. Error occurred during startup.");

				// Dispose the logger so that its resources are released.
				(Logger as IDisposable)?.Dispose();

				ExitCode = EXITCODE_INTERNAL_ERROR;
				throw;
			}

		}

		/// <summary>
		/// Stops this service.
		/// </summary>
		protected override void OnStop()
		{
			// kill processing if running,
			cancelProcessingTokenSource?.Cancel();

			Logger.Information("Stopping UpdaterService");
			try
			{
				if (_UpdateEngine != null)
				{
					_UpdateEngine.Stop();
				}
			}
			catch (Exception e)
			{
				Logger.Warning(e, "Error stopping service");
			}
		}

		/// <summary>
		/// This method will be executed in a Task and its purpose is to act as the entry point for Serice Startup,
		/// which takes place asynchronously to the OnStart method in the main thread
		/// </summary>
		/// <param name="cancellationToken"></param>
		private void CoreStartup(CancellationToken cancellationToken)
		{
			try
			{
				Logger.Information("CoreStartup");

                // We initially suppress data access setup and testing until after the licence has
                // been loaded and validated - that way it will load the right set of connection
                // strings etc.
                DataAccessManager.SuppressSetupDuringLoad = true;

                Startup.InitialiseHttpEngine(null);

				// If startupLicence isn't true, then program needs to end
				if (!StartLicence())
				{
					throw new LicenceException("Could not start licence.");
				}

				// If service encountered any errors handling the Args/enviroment/Licence etc and have stopped, then we must exit.
				if (cancellationToken.IsCancellationRequested)
				{
					Logger.Warning("Startup was cancelled");
                    return;
				}

				if (_UpdateEngine != null)
                {
                    DataServiceUpdater dataServiceUpdater = new DataServiceUpdater(_LicenceManager.Licence, Startup.ApplicationSessionLogger);
					_UpdateEngine.Start(dataServiceUpdater, _LicenceManager.Licence.ProgramName);
                }
			}
			catch (Exception ex)
			{
				Logger.Fatal(ex, "Service could not be started. Error occurred during startup.");

                ExitCode = EXITCODE_INTERNAL_ERROR;

                // Stop the service if an unhandled error ocurrs during startup.  We expect that if we cannot start
                // there is no point staying up.  This will ensure that only running Services are registered on the
                // remoting channel.
                Stop();
            }
        }



		/// <summary>
		/// If the HttpEngine settings change, as a result of the user changing them, or the system
		/// detecting a change in system config that could affect us, this method handles that event
		/// and stores the settings to the configuration file.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">The event data.</param>
		private void HttpEngine_SettingsChanged(object sender, EventArgs e)
		{
			// Get the settings as a serialized form so we can save it.
			string serialized = HttpEngine.GetSettings();

			// Save the settings.
			ConfigurationManager.WriteSetting("HttpSettings", serialized);
		}

		protected bool StartLicence()
		{
			Logger.Information("Starting Licence");

			if (!_LicenceManager.Startup())
			{
				return false;
			}

			return true;
		}

		protected void LicenceManager_LicenceFailure(object sender, System.EventArgs e)
		{
			Logger.Error("Licence has failed for some reason. Attempting to restart Licence.");

			if (!StartLicence())
			{
				Logger.Fatal("Licence could not be restarted after licence failure. Stopping Service.");
				Stop();
			}
		}

		public static ProgramInfo GetProgramInfoForService()
		{
			Assembly assembly = typeof(UpdaterService).Assembly;
			string assemblyVersion = null;
			if (assembly != null)
			{
				assemblyVersion = assembly.GetCustomAttribute<AssemblyVersionAttribute>()?.Version;

				if (assemblyVersion == null)
				{
					assemblyVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
				}
			}

			if (string.IsNullOrEmpty(assemblyVersion))
			{
				assemblyVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion.Trim();
			}

			if (string.IsNullOrEmpty(assemblyVersion))
			{
				assemblyVersion = "1.0.0.0";
			}

			return new ProgramInfo
			{
				Name = Application.ProductName,
				Version = assemblyVersion
			};

		}

		/// <summary>
		/// Sets up the Licence for this service.
		/// </summary>
		protected virtual void SetupLicence()
		{
			// Set up the Licence controller to start the start up process.
			ProgramInfo pgi = GetProgramInfoForService();
			_LicenceManager = new LicenceManager(pgi, new FilePersistanceProvider(Directory.GetParent(Application.CommonAppDataPath).FullName + Path.DirectorySeparatorChar, pgi.Name), new LorneLix.Licence.NullInputProvider());
			// Register for any failures that might happen
			_LicenceManager.LicenceFailure += LicenceManager_LicenceFailure;
		}

		/// <summary>
		/// Configure Remoting for this service
		/// </summary>
		protected virtual void SetupRemoting()
		{
			try
			{
				// Setup Remoting Channels for .NET Remoting
				Logger.Information("Configuring Remoting");

				BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
				serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;

				// pass port in as setting
				System.Collections.Hashtable properties = new System.Collections.Hashtable();
				properties["port"] = Properties.Settings.Default.ServiceRemotingPort;
				// only accept connections from programs on this machine
				properties["rejectRemoteRequests"] = true;

				tcpChannel = new TcpChannel(properties, null, serverProvider);
				ChannelServices.RegisterChannel(tcpChannel, false);

				RemotingConfiguration.ApplicationName = lornelix.Services.UpdateEngine.Properties.Settings.Default.ServiceName;
				//create controller (to call in Start)
				_UpdateEngine = new lornelix.UpdateEngine.UpdateEngineController();
				Logger.Information("UpdateEngineController Created");

				//publish controller
				_controllerobjrefWellKnown = RemotingServices.Marshal(_UpdateEngine, "UpdateEngineController.rem");

			}
			catch (Exception ex)
			{
				Logger.Fatal(ex, "Failed to intialise Remoting");
				throw;
			}
		}

		/// <summary>
		/// Disconnects all channels and objrefs associated with this instance of the remoting service
		/// </summary>
		protected virtual void DisconnectRemoting()
		{
			if (_UpdateEngine != null)
			{
				RemotingServices.Disconnect(_UpdateEngine);
			}
			if (tcpChannel != null)
			{
				ChannelServices.UnregisterChannel(tcpChannel);
			}
		}
		#endregion

		#region ** Test Harness Methods **

		[DllImport("kernel32.dll")]
		static extern bool AllocConsole();
		internal void StartServiceConsole()
		{
			AllocConsole();

			Console.WriteLine("Running Windows Service in Debug Console");
			Console.WriteLine("Press ENTER to simulate start of service (OnStart)");
			Console.ReadLine();

			OnStart(Environment.GetCommandLineArgs());
			Console.WriteLine("Starting Service.....");
			Console.WriteLine();
            startupTask.ContinueWith(task =>
            {
                Console.WriteLine("Service started. Press Enter to stop.");
                Console.WriteLine();
            }).Wait();
            Console.ReadLine();

			Console.WriteLine("Stopping Service.....");
			OnStop();
			Thread.Sleep(500);

			Console.WriteLine("Bye!");
			Thread.Sleep(500);
		}


		private enum ServiceDebugModes
		{
			Prompt,
			Wait,
		}

		private ServiceDebugModes ServiceDebugMode { get; set; }
		private int ServiceDebugPassiveTimeout { get; set; }

		[Conditional("DEBUG")]
		private void DebugInit(string[] args)
		{
			if (Debugger.IsAttached) return;

			switch (ServiceDebugMode)
			{
				case ServiceDebugModes.Prompt:
					Debugger.Launch();
					break;
				case ServiceDebugModes.Wait:
					Stopwatch sw = new Stopwatch();
					if (ServiceDebugPassiveTimeout > 0)
						sw.Start();

					while (!Debugger.IsAttached)
					{
						Thread.Sleep(200);
						if (ServiceDebugPassiveTimeout > 0 && sw.Elapsed.TotalSeconds > ServiceDebugPassiveTimeout)
						{
							throw new System.TimeoutException($"No debugger attached to this process within the allotted time of {ServiceDebugPassiveTimeout} seconds");
						}
					}
					break;
			}
		}

		[Conditional("DEBUG")]
		private void CheckForServiceDebugArgs(string[] args)
		{
			// set to defaults:
			ServiceDebugMode = ServiceDebugModes.Prompt;
			ServiceDebugPassiveTimeout = 0; //forever

			var modearg = args.FirstOrDefault(x => x.StartsWith("/DebugMode=", StringComparison.OrdinalIgnoreCase));
			if (modearg == null) return;

			string s = modearg.Substring("/DebugMode=".Length).ToLower().Trim();
			if (s.Equals("wait", StringComparison.OrdinalIgnoreCase)) ServiceDebugMode = ServiceDebugModes.Wait;

			var timeout = args.FirstOrDefault(x => x.StartsWith("/DebugWaitTimeout=", StringComparison.OrdinalIgnoreCase));
			if (timeout == null) return;

			string secondsstr = timeout.Substring("/DebugWaitTimeout=".Length);
			if (!string.IsNullOrEmpty(secondsstr))
				ServiceDebugPassiveTimeout = int.Parse(secondsstr);

		}

		#endregion
	}
}
