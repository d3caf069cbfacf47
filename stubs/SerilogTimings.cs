// Stand-in for the SerilogTimings package, which the package registry does not serve.
// Only the member that Program.Main calls is here.
using System;
using System.Diagnostics;
using System.Linq;
using Serilog;

namespace SerilogTimings.Extensions
{
	public static class LoggerOperationExtensions
	{
		/// <summary>
		/// Times the operation until the result is disposed, then logs the template with the time it took.
		/// </summary>
		public static IDisposable TimeOperation(this ILogger logger, string messageTemplate, params object[] args)
		{
			return new TimedOperation(logger, messageTemplate, args);
		}

		private sealed class TimedOperation : IDisposable
		{
			private readonly ILogger _logger;
			private readonly string _messageTemplate;
			private readonly object[] _args;
			private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

			public TimedOperation(ILogger logger, string messageTemplate, object[] args)
			{
				_logger = logger;
				_messageTemplate = messageTemplate;
				_args = args;
			}

			public void Dispose()
			{
				if (!_stopwatch.IsRunning)
					return;
				_stopwatch.Stop();
				_logger.Information(_messageTemplate + " completed in {Elapsed:0.0} ms", _args.Concat(new object[] { _stopwatch.Elapsed.TotalMilliseconds }).ToArray());
			}
		}
	}
}
