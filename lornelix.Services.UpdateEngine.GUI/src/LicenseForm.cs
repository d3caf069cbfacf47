/*
 * Shows six licence fields, one per line, in a fixed dialog centred on the screen. The values
 * arrive as ready-made strings, so the caller does any formatting.
 */
using System.Windows.Forms;

namespace lornelix.Services.UpdateEngine
{
	/// <summary>
	/// Shows the licence that the application was started with.
	/// </summary>
	public class LicenseForm : Form
	{
		private Label lblDetails;
		private Button btnOk;

		public LicenseForm(string productName, string product, string programVersion, string registeredTo, string expiryDate, string licenceName)
		{
			InitializeComponent();
			lblDetails.Text = "Program: " + productName + "\r\n"
				+ "Product: " + product + "\r\n"
				+ "Version: " + programVersion + "\r\n"
				+ "Registered to: " + registeredTo + "\r\n"
				+ "Expires: " + expiryDate + "\r\n"
				+ "Licence: " + licenceName;
		}

		private void InitializeComponent()
		{
			this.lblDetails = new System.Windows.Forms.Label();
			this.btnOk = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblDetails
			// 
			this.lblDetails.Location = new System.Drawing.Point(12, 12);
			this.lblDetails.Name = "lblDetails";
			this.lblDetails.Size = new System.Drawing.Size(376, 110);
			this.lblDetails.TabIndex = 0;
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(300, 130);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(88, 24);
			this.btnOk.TabIndex = 1;
			this.btnOk.Text = "OK";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// LicenseForm
			// 
			this.AcceptButton = this.btnOk;
			this.ClientSize = new System.Drawing.Size(400, 166);
			this.Controls.Add(this.lblDetails);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LicenseForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "License Information";
			this.ResumeLayout(false);
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Close also ends a form shown modelessly, which the button's DialogResult alone does
			// not do.
			Close();
		}
	}
}
