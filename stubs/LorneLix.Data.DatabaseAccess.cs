// Stand-in for the maker's LorneLix.Data.DatabaseAccess library, which is not published.
// Only the members that UpdaterService, UpdaterGUI, OptionsForm and DataServiceUpdater call are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace LorneLix.Data.DatabaseAccess
{
	public enum Mode
	{
		ReadOnly,
		ReadWrite,
	}

	public enum DataSourceStatus
	{
		Untested,
		Valid,
		Invalid,
	}

	/// <summary>
	/// A database that the program needs: its ADO.NET provider invariant name and connection string.
	/// </summary>
	public class DataSource : INotifyPropertyChanged
	{
		private string _provider;
		private string _connectionString;
		private bool _ignored;
		private DataSourceStatus _status;

		public DataSource(string name)
		{
			Name = name;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public string Name { get; }
		public string Provider { get => _provider; set => Set(ref _provider, value); }
		public string ConnectionString { get => _connectionString; set => Set(ref _connectionString, value); }
		public bool Ignored { get => _ignored; set => Set(ref _ignored, value); }
		public DataSourceStatus Status { get => _status; set => Set(ref _status, value); }

		private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	/// <summary>
	/// Keeps the program's data sources: the list from its config file, and their settings from its settings file.
	/// </summary>
	public static class DataAccessManager
	{
		/// <summary>
		/// When true, LoadSettings does not test the data sources.
		/// </summary>
		public static bool SuppressSetupDuringLoad { get; set; }

		/// <summary>
		/// Owner of the message box that names a data source that fails its test during LoadSettings.
		/// </summary>
		public static IWin32Window DialogOwner { get; set; }

		public static FileInfo ConfigFile { get; private set; }
		public static FileInfo SettingsFile { get; private set; }

		/// <summary>
		/// Null until LoadSettings has run.
		/// </summary>
		public static List<DataSource> DataSources { get; private set; }

		/// <summary>
		/// A new editor of the data sources on each call.
		/// </summary>
		public static DataAccessInterface Interface
		{
			get { return new DataAccessInterface(); }
		}

		public static void LoadSettings(FileInfo configFile, FileInfo settingsFile, Mode mode, Action<string, string> addLogFileHeader)
		{
			settingsFile.Refresh();
			var saved = settingsFile.Exists
				? XDocument.Load(settingsFile.FullName).Root.Elements("dataSource").ToDictionary(e => (string)e.Attribute("name"))
				: new Dictionary<string, XElement>();
			var dataSources = new List<DataSource>();
			foreach (var needed in XDocument.Load(configFile.FullName).Root.Elements("dataSource"))
			{
				saved.TryGetValue((string)needed.Attribute("name"), out var setting);
				dataSources.Add(new DataSource((string)needed.Attribute("name"))
				{
					Provider = (string)setting?.Attribute("provider") ?? (string)needed.Attribute("provider"),
					ConnectionString = (string)setting?.Attribute("connectionString") ?? "",
					Ignored = (bool?)setting?.Attribute("ignored") ?? false,
				});
			}
			ConfigFile = configFile;
			SettingsFile = settingsFile;
			DataSources = dataSources;
			if (mode == Mode.ReadWrite && !settingsFile.Exists)
			{
				SaveSettings(settingsFile, false);
			}
			foreach (var dataSource in dataSources)
			{
				if (!SuppressSetupDuringLoad && !dataSource.Ignored && !Test(dataSource) && DialogOwner != null)
				{
					MessageBox.Show(DialogOwner, $"The data source '{dataSource.Name}' could not be connected. Check it in Tools > Database Connection Settings.", "Data Source", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				addLogFileHeader("DataSource " + dataSource.Name, $"Data source {dataSource.Name}: provider {dataSource.Provider}, status {dataSource.Status}");
			}
		}

		public static void SaveSettings(FileInfo file, bool overwrite)
		{
			file.Refresh();
			if (file.Exists && !overwrite)
				return;
			file.Directory.Create();
			new XElement("dataSources", DataSources.Select(d => new XElement("dataSource",
				new XAttribute("name", d.Name),
				new XAttribute("provider", d.Provider ?? ""),
				new XAttribute("connectionString", d.ConnectionString ?? ""),
				new XAttribute("ignored", d.Ignored)))).Save(file.FullName);
			file.Refresh();
		}

		/// <summary>
		/// Opens a connection through the data source's provider, and records whether that worked.
		/// </summary>
		internal static bool Test(DataSource dataSource)
		{
			try
			{
				using (var connection = DbProviderFactories.GetFactory(dataSource.Provider).CreateConnection())
				{
					connection.ConnectionString = dataSource.ConnectionString;
					connection.Open();
				}
				dataSource.Status = DataSourceStatus.Valid;
			}
			catch (Exception)
			{
				dataSource.Status = DataSourceStatus.Invalid;
			}
			return dataSource.Status == DataSourceStatus.Valid;
		}
	}

	/// <summary>
	/// A grid of the data sources. Each committed edit is saved to the settings file at once.
	/// </summary>
	public class DataAccessInterface : UserControl
	{
		private readonly BindingList<DataSource> _dataSources;
		private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false };

		public DataAccessInterface()
		{
			AddColumn(new DataGridViewTextBoxColumn(), nameof(DataSource.Name), true);
			AddColumn(new DataGridViewTextBoxColumn(), nameof(DataSource.Provider), false);
			AddColumn(new DataGridViewTextBoxColumn { AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill }, nameof(DataSource.ConnectionString), false);
			AddColumn(new DataGridViewCheckBoxColumn(), nameof(DataSource.Ignored), false);
			AddColumn(new DataGridViewTextBoxColumn(), nameof(DataSource.Status), true);
			_dataSources = new BindingList<DataSource>(DataAccessManager.DataSources);
			_dataSources.ListChanged += DataSources_ListChanged;
			_grid.DataSource = _dataSources;
			Controls.Add(_grid);
		}

		/// <summary>
		/// Tests every data source that is not ignored. True when all are Valid or Ignored.
		/// </summary>
		public bool CheckDataSources()
		{
			return _dataSources.Where(d => !d.Ignored).Count(d => !DataAccessManager.Test(d)) == 0;
		}

		private void AddColumn(DataGridViewColumn column, string property, bool readOnly)
		{
			column.DataPropertyName = property;
			column.HeaderText = property;
			column.ReadOnly = readOnly;
			_grid.Columns.Add(column);
		}

		private void DataSources_ListChanged(object sender, ListChangedEventArgs e)
		{
			if (e.ListChangedType == ListChangedType.ItemChanged && e.PropertyDescriptor?.Name != nameof(DataSource.Status))
			{
				DataAccessManager.SaveSettings(DataAccessManager.SettingsFile, true);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_dataSources.ListChanged -= DataSources_ListChanged;
			}
			base.Dispose(disposing);
		}
	}
}
