// Stand-in for the maker's LorneLix helper library, which is not published.
// Only the members that Startup calls are here.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LorneLix
{
	public static class AssemblyHelpers
	{
		/// <summary>
		/// The running program's folder in the common application data folder: CommonApplicationData/Company/Product.
		/// </summary>
		public static string GetCommonApplicationDataDirectory()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName);
		}
	}

	/// <summary>
	/// Facts about the machine and process, written into the log file header.
	/// </summary>
	public class EnvironmentAnalyticsDto
	{
		public static readonly Lazy<EnvironmentAnalyticsDto> Instance = new Lazy<EnvironmentAnalyticsDto>(() => new EnvironmentAnalyticsDto());

		public string OperatingSystem { get; } = Environment.OSVersion.ToString();
		public string ClrVersion { get; } = Environment.Version.ToString();
		public bool Is64BitProcess { get; } = Environment.Is64BitProcess;
		public int ProcessorCount { get; } = Environment.ProcessorCount;
		public string MachineName { get; } = Environment.MachineName;
		public string Culture { get; } = CultureInfo.CurrentCulture.Name;
	}
}
