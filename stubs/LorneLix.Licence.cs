// Stand-in for the maker's LorneLix.Licence library and its licence server, which are not published and cannot be
// reached. The licence server always refuses: no licence is ever issued, made or accepted here.
using System;
using System.IO;
using System.Windows.Forms;

namespace LorneLix.Licence
{
	public class ProgramInfo
	{
		public string Name { get; set; }
		public string Version { get; set; }
	}

	[Serializable]
	public class Licence
	{
		public string ProgramName { get; set; }
		public string Product { get; set; }
		public string ProgramVersion { get; set; }
		public string RegisteredTo { get; set; }
		public DateTime ExpiryDate { get; set; }
		public string LicenceName { get; set; }
		public string LicenceId { get; set; }
	}

	public class LicenceException : Exception
	{
		public LicenceException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Asks the user for licence details. The members are the maker's and are not called here.
	/// </summary>
	public interface IInputProvider
	{
	}

	/// <summary>
	/// The input provider of a program with nobody to ask, such as the service.
	/// </summary>
	public class NullInputProvider : IInputProvider
	{
	}

	public interface ILicenceManager
	{
		Licence Licence { get; }
		void AssertHasValidLocalLicence();
		bool Startup();
		event EventHandler LicenceFailure;
	}

	/// <summary>
	/// Stand-in for the licence server's client. The server refuses every request.
	/// </summary>
	public class LicenceManager : ILicenceManager
	{
		private readonly ProgramInfo _program;
		private readonly Persistance.FilePersistanceProvider _persistance;

		public LicenceManager(ProgramInfo program, Persistance.FilePersistanceProvider persistance, IInputProvider inputProvider)
		{
			_program = program;
			_persistance = persistance;
		}

		public static string LicenceServiceUrl
		{
			get { return System.Configuration.ConfigurationManager.AppSettings["LicenceServiceUrl"] ?? "https://licence.updater.example/"; }
		}

		/// <summary>
		/// Stays null: the licence server issues no licence.
		/// </summary>
		public Licence Licence { get; private set; }

		public event EventHandler LicenceFailure
		{
			add { }
			remove { }
		}

		public void AssertHasValidLocalLicence()
		{
			var path = _persistance.LicenceFilePath;
			throw new LicenceException(File.Exists(path)
				? $"The licence file '{path}' for {_program.Name} is not valid."
				: $"The licence file '{path}' for {_program.Name} was not found.");
		}

		/// <summary>
		/// Returns false: the licence server refuses every request.
		/// </summary>
		public bool Startup()
		{
			return false;
		}
	}
}

namespace LorneLix.Licence.Persistance
{
	/// <summary>
	/// Where the licence file of a program is kept.
	/// </summary>
	public class FilePersistanceProvider
	{
		public FilePersistanceProvider(string folder, string programName)
		{
			LicenceFilePath = Path.Combine(folder, programName + ".lic");
		}

		public string LicenceFilePath { get; }
	}
}

namespace LorneLix.Licence.WinForms
{
	/// <summary>
	/// Starts the licence of a Windows Forms program, and tells the user when it is refused.
	/// </summary>
	public class LicenceRunner : IDisposable
	{
		public LicenceRunner(IWin32Window owner, ProgramInfo program)
		{
			// The same folder as the service's licence file (UpdaterService.SetupLicence).
			var folder = Directory.GetParent(Application.CommonAppDataPath).FullName + Path.DirectorySeparatorChar;
			LicenceManager = new LicenceManager(program, new Persistance.FilePersistanceProvider(folder, program.Name), new NullInputProvider());
			Running = LicenceManager.Startup();
			if (!Running)
			{
				MessageBox.Show(owner, $"The licence for {program.Name} could not be started. The licence server refused the request.", "Licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		public bool Running { get; private set; }

		public ILicenceManager LicenceManager { get; }

		public void Dispose()
		{
			Running = false;
		}
	}
}
