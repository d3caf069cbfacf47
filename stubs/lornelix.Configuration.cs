// Stand-in for the maker's lornelix.Configuration library, which is not published.
// Only the members that Startup and UpdaterGUI call are here.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace lornelix.Configuration
{
	/// <summary>
	/// Named settings kept in an XML file, and the address of the configuration web service.
	/// </summary>
	public static class ConfigurationManager
	{
		public static string ConfigFilePath { get; set; }

		public static string ConfigurationServiceUrl
		{
			get { return System.Configuration.ConfigurationManager.AppSettings["ConfigurationServiceUrl"] ?? "https://configuration.updater.example/"; }
		}

		/// <summary>
		/// The value stored under name, or null when the file or the setting is not there.
		/// </summary>
		public static string ReadSetting(string name)
		{
			if (ConfigFilePath == null)
				throw new InvalidOperationException("ConfigFilePath must be set before settings are read.");
			if (!File.Exists(ConfigFilePath))
				return null;
			return FindSetting(XDocument.Load(ConfigFilePath), name)?.Value;
		}

		public static void WriteSetting(string name, string value)
		{
			var document = File.Exists(ConfigFilePath) ? XDocument.Load(ConfigFilePath) : new XDocument(new XElement("settings"));
			var setting = FindSetting(document, name);
			if (setting == null)
			{
				setting = new XElement("setting", new XAttribute("name", name));
				document.Root.Add(setting);
			}
			setting.Value = value ?? "";
			document.Save(ConfigFilePath);
		}

		private static XElement FindSetting(XDocument document, string name)
		{
			return document.Root.Elements("setting").FirstOrDefault(e => (string)e.Attribute("name") == name);
		}
	}
}
