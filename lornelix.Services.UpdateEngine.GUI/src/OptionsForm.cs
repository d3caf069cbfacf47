/*
 * Hosts the data access manager's settings control in a modal dialog and lets the user keep or
 * roll back their edits. Before the dialog is shown, the current settings are saved to a temporary
 * snapshot file. OK validates the data sources, compares the settings file byte for byte with that
 * snapshot, and saves; if anything changed, it offers a restart. Cancel copies the snapshot back
 * over the settings file and reloads it when the two differ. IsRestartRequested tells the caller
 * whether the user chose to restart now.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using LorneLix.Data.DatabaseAccess;
using lornelix.UpdateEngine.DataService;
using Serilog;
using UserControl = System.Windows.Forms.UserControl;

namespace lornelix.Services.UpdateEngine
{
	public class OptionsForm : Form
	{
		private static readonly ILogger _logger = Log.ForContext<OptionsForm>();
		public OptionsForm(ApplicationSessionLogger applicationSessionLogger) 
		{
			InitializeComponent();
			_applicationSessionLogger = applicationSessionLogger;
			Application.EnableVisualStyles();
		}

		readonly ApplicationSessionLogger _applicationSessionLogger;
		/// <summary>
		/// Snapshot taken when the dialog opens; it is the baseline for both change detection and
		/// Cancel's rollback.
		/// </summary>
		FileInfo _tempFile;
		private DataSet DataConnections;
		private Button btnOk;
		private Panel pnlDataAccessManager;
		private Button btnCancel;

		public void Display()
		{
			// The dialog opens only when the settings control was placed; on failure the user has
			// already been shown a message.
			if (AddDataAccessManagerInterface())
				ShowDialog();
		}

		private bool AddDataAccessManagerInterface()
		{
			try
			{
				// DataSources stays null until the application has been started, so there is
				// nothing to edit yet.
				if (DataAccessManager.DataSources == null)
				{
					MessageBox.Show("Please start the application from File > Application > Start before editing these settings");
					return false;
				}
				_tempFile = new FileInfo(Directory.GetParent(Application.UserAppDataPath).FullName + "/Temporary/TEMP_DataAccessManagerSettings.xml");
				// Any leftover snapshot is deleted before a fresh one is written.
				if (_tempFile.Exists)
					_tempFile.Delete();
				DataAccessManager.SaveSettings(_tempFile, true);
				UserControl control = DataAccessManager.Interface;
				if (control == null)
				{
					MessageBox.Show(GetSupportMessage);
					return false;
				}
				// Clearing first keeps a single copy of the control in the panel if the dialog is
				// shown again.
				pnlDataAccessManager.Controls.Clear();
				pnlDataAccessManager.Controls.Add(control);
				control.Dock = DockStyle.Fill;
				return true;
			}
			catch (Exception ex)
			{
				// Failures are logged at Information level and reported with the generic support
				// message, and the dialog is not shown.
				_logger.Information(ex, "Tried to open data access manager interface from menu");
				MessageBox.Show(GetSupportMessage);
				return false;
			}
		}

		private static string GetSupportMessage
		{
			get
			{
				return "Something has gone wrong and we can't show the database connection settings at this moment. See Help > Contact Support if you need further support.";
			}
		}

		/// <summary>
		/// Saves the current settings of the DataAccessManager.
		/// </summary>
		private void SaveDataAccessManagerSettings()
		{
			// Measured before SaveSettings below rewrites the settings file.
			bool changesDetected = HasDataAccessManagerSettingsChanged();
			if (DataAccessManager.Interface.CheckDataSources())
			{
				DataAccessManager.SaveSettings(DataAccessManager.SettingsFile, true);
				// With valid sources and no difference from the snapshot, no restart is needed and
				// the dialog just closes.
				if (!changesDetected)
				{
					Close();
					return;
				}
			}
			else
			{
				MessageBox.Show(
					this,
					"All Data Sources must be configured to either Valid or Ignored status before you can continue.",
					"Data Sources Not Setu Correctly",
					MessageBoxButtons.OK,
					MessageBoxIcon.Hand,
					MessageBoxDefaultButton.Button1);
				return;
			}

			// Cancel, the default button, returns without closing so the user can keep editing;
			// Yes also sets IsRestartRequested for the caller.
			switch (MessageBox.Show(
				this,
				"We need to restart the application in order apply your database connection settings."  + Environment.NewLine + Environment.NewLine +"Would you like to restart now? If you select no, the changes will not be applied until after you restart.",
				"Restart Needed",
				MessageBoxButtons.YesNoCancel,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button3))
			{
				case DialogResult.Yes:
					IsRestartRequested = true;
					Close();
					break;
				case DialogResult.No:
					Close();
					break;
			}
		}

		public bool IsRestartRequested { get; set; }

		private void btnOK_Click(object sender, EventArgs e)
		{
			SaveDataAccessManagerSettings();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			var existingWindowCursor = Cursor.Current;
			try
			{
				Cursor.Current = Cursors.WaitCursor;

				// The snapshot is restored only when the file differs, which avoids a needless
				// reload.
				if (HasDataAccessManagerSettingsChanged())
				{
					// Setup during load is suppressed for this reload, and the previous setting is
					// put back afterwards.
					bool suppressSetupDuringLoad = DataAccessManager.SuppressSetupDuringLoad;
					DataAccessManager.SuppressSetupDuringLoad = true;
					_tempFile.CopyTo(DataAccessManager.SettingsFile.FullName, true);
					DataAccessManager.LoadSettings(DataAccessManager.ConfigFile, 
						DataAccessManager.SettingsFile, Mode.ReadOnly, 
						_applicationSessionLogger.AddLogFileHeader);
					DataAccessManager.SuppressSetupDuringLoad = suppressSetupDuringLoad;
				}
				Close();

			}
			finally
			{
				// Puts the cursor back even if the rollback throws.
				Cursor.Current = existingWindowCursor;
			}
		}

		private bool HasDataAccessManagerSettingsChanged()
		{
			try
			{
				return !FilesAreEqual(_tempFile.FullName, DataAccessManager.SettingsFile.FullName);
			}
			catch (Exception)
			{
				// Any failure to compare, such as a missing file, counts as a change, so OK asks
				// about a restart and Cancel attempts the rollback.
				return true;
			}
		}

		private static bool FilesAreEqual(string f1, string f2)
		{
			// Get the length of each file.
			long first = new FileInfo(f1).Length;
			// Example: lengths of 1024 and 1020 return false without opening either file; equal
			// lengths fall through to the byte-by-byte read.
			long second = new FileInfo(f2).Length;

			// If the lengths differ, the files are not equal.
			if (first != second) return false;

			// Open the files in FileStream objects.
			using (FileStream fs1 = File.OpenRead(f1))
			using (FileStream fs2 = File.OpenRead(f2))
			{
				// Compare each byte in the FileStream object.
				while (first-- > 0)
				{
					// Since the lengths match, the loop reads exactly that many bytes from each
					// stream and stops at the first mismatch.
					int file1byte = fs1.ReadByte();
					int file2byte = fs2.ReadByte();

					if (file1byte != file2byte)
					{
						return false;
					}
				}
				return true;
			}
		}

		private void InitializeComponent()
		{
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.DataConnections = new System.Data.DataSet();
			this.pnlDataAccessManager = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this.DataConnections)).BeginInit();
			this.SuspendLayout();
			// 
			// btnOk
			// 
			this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOk.Location = new System.Drawing.Point(790, 494);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(88, 24);
			this.btnOk.TabIndex = 5;
			this.btnOk.Text = "OK";
			this.btnOk.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.Location = new System.Drawing.Point(884, 494);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(80, 24);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// DataConnections
			// 
			this.DataConnections.DataSetName = "NewDataSet";
			this.DataConnections.Locale = new System.Globalization.CultureInfo("en-AU");
			// 
			// pnlDataAccessManager
			// 
			this.pnlDataAccessManager.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pnlDataAccessManager.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.pnlDataAccessManager.Location = new System.Drawing.Point(12, 13);
			this.pnlDataAccessManager.Name = "pnlDataAccessManager";
			this.pnlDataAccessManager.Size = new System.Drawing.Size(952, 469);
			this.pnlDataAccessManager.TabIndex = 7;
			// 
			// OptionsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(978, 530);
			this.ControlBox = false;
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.pnlDataAccessManager);
			this.Controls.Add(this.btnCancel);
			this.Name = "OptionsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Options";
			((System.ComponentModel.ISupportInitialize)(this.DataConnections)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
