// Stand-in for the Serilog.Sinks.File.Header package, which the package registry does not serve.
// Only the member that Startup.SetupLogging calls is here.
using System;
using System.IO;
using System.Text;

namespace Serilog.Sinks.File.Header
{
	/// <summary>
	/// Writes a header at the top of each log file that is opened empty.
	/// </summary>
	public class HeaderWriter : FileLifecycleHooks
	{
		private readonly Func<string> _header;

		public HeaderWriter(Func<string> header)
		{
			_header = header;
		}

		public override Stream OnFileOpened(Stream underlyingStream, Encoding encoding)
		{
			if (underlyingStream.Length == 0)
			{
				using (var writer = new StreamWriter(underlyingStream, encoding, 1024, true))
				{
					writer.WriteLine(_header());
				}
			}
			return underlyingStream;
		}
	}
}
