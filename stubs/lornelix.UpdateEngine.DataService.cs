// Stand-in for the maker's lornelix.UpdateEngine.DataService library, which is not published.
// Only the members that Startup, UpdaterService, UpdaterGUI and OptionsForm call are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorneLix;
using LorneLix.Data.DatabaseAccess;
using LorneLix.Licence;
using lornelix.UpdateEngine;

namespace lornelix.UpdateEngine.DataService
{
	/// <summary>
	/// The header lines written at the top of each log file of this session.
	/// </summary>
	public class ApplicationSessionLogger
	{
		private readonly List<KeyValuePair<string, string>> _header = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// A later value for the same key replaces the earlier one, in its first place.
		/// </summary>
		public void AddLogFileHeader(string key, string value)
		{
			lock (_header)
			{
				var index = _header.FindIndex(line => line.Key == key);
				if (index < 0)
					_header.Add(new KeyValuePair<string, string>(key, value));
				else
					_header[index] = new KeyValuePair<string, string>(key, value);
			}
		}

		/// <summary>
		/// The header lines in the order first added. Each value is a format string, so doubled braces become single.
		/// </summary>
		public string GetFileHeader()
		{
			lock (_header)
				return string.Join(Environment.NewLine, _header.Select(line => string.Format(line.Value)));
		}
	}

	/// <summary>
	/// The updater of the data service: it loads the data access settings once the licence is valid.
	/// </summary>
	public class DataServiceUpdater : MarshalByRefObject, IUpdater
	{
		private readonly Licence _licence;
		private readonly ApplicationSessionLogger _sessionLogger;

		public DataServiceUpdater(Licence licence, ApplicationSessionLogger sessionLogger)
		{
			_licence = licence;
			_sessionLogger = sessionLogger;
		}

		public string Name
		{
			get { return "Data Service"; }
		}

		public Type InterfaceType
		{
			get { return typeof(DataServiceInterface); }
		}

		public bool Running { get; private set; }

		public void Start()
		{
			_sessionLogger.AddLogFileHeader("Licence", $"Licence: {_licence.LicenceId} {_licence.LicenceName}, registered to {_licence.RegisteredTo}");
			// The licence is valid by now, so the data sources are tested as they load.
			DataAccessManager.SuppressSetupDuringLoad = false;
			DataAccessManager.LoadSettings(
				new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataAccessManager.config.xml")),
				new FileInfo(Path.Combine(AssemblyHelpers.GetCommonApplicationDataDirectory(), "DataAccessManagerSettings.xml")),
				Mode.ReadWrite,
				_sessionLogger.AddLogFileHeader);
			Running = true;
		}

		public void Stop()
		{
			Running = false;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>
	/// The Data Service tab: the updater's name and state.
	/// </summary>
	public class DataServiceInterface : UpdaterInterface
	{
		private readonly Label _state = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

		public DataServiceInterface()
		{
			Controls.Add(_state);
		}

		public override void AddSubscribtion(IUpdater updater)
		{
			_state.Text = updater.Name + ((updater as DataServiceUpdater)?.Running == true ? " is running" : " is stopped");
		}
	}
}
