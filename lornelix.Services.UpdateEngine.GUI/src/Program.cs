/*
 * Starts the updater's desktop UI. Logging is set up first, and the whole run is timed. A TCP
 * remoting channel is registered, the main form is created and passed to the HTTP engine setup,
 * and Application.Run blocks until that form closes. Errors during the run are logged rather than
 * rethrown, and the logger is disposed in the finally block even if startup fails.
 */
using Serilog;
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;
using static SerilogTimings.Extensions.LoggerOperationExtensions;

namespace lornelix.Services.UpdateEngine
{
	internal class Program
	{
		static ILogger _logger;

		static UpdaterGUI MainInterface;

		[STAThread]
		public static void Main(string[] args)
		{
			try
			{
				// setup logger first:
				_logger = Startup.SetupLogging(Application.ProductName);
				using (_logger.TimeOperation("{ProductName} v{Version} (args: {CommandLine})", Application.ProductName, Application.ProductVersion, Environment.CommandLine))
				{
					_logger.Information("Starting " + Application.ProductName + " UI");
					try
					{
						// setup remoting
						SetupRemoting();

						// Create and display form
						MainInterface = new UpdaterGUI(Startup.ApplicationSessionLogger);


						// The HTTP engine receives the form before Application.Run starts its
						// message loop.
						Startup.InitialiseHttpEngine(MainInterface);

						_logger.Information("Showing interface");
						Application.Run(MainInterface);
						_logger.Information("Application run finished");
					}
					catch (Exception err)
					{
						_logger.Error(err, "Unexpected Error");
					}
				}
			}
			finally
			{
				(_logger as IDisposable)?.Dispose();
			}
		}
		protected static void SetupRemoting()
		{
			_logger.Verbose("Setting up remoting");
			BinaryServerFormatterSinkProvider binServerProvider = new BinaryServerFormatterSinkProvider();
			binServerProvider.TypeFilterLevel = TypeFilterLevel.Full;
			IDictionary props = new Hashtable();
			// Port 0 lets the system pick a free port.
			props["port"] = 0;
			// only accept connections from programs on this machine, such as the service's engine callbacks
			props["rejectRemoteRequests"] = true;
			ChannelServices.RegisterChannel(new TcpChannel(props, null, binServerProvider), false);
		}
	}
}
