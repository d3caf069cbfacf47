/*
 * Builds a fixed About dialog that OK closes with DialogResult.OK. The constructor calls
 * InitializeComponent first because the labels it fills are created there.
 */
using System.Windows.Forms;
using LorneLix.Licence;

namespace lornelix.Services.UpdateEngine
{
	/// <summary>
	/// Help > About: the product, its version and company, and the licence if one is loaded.
	/// </summary>
	public class AboutBox : Form
	{
		private Label lblProduct;
		private Label lblLicence;
		private Button btnOk;

		public AboutBox(Licence licence)
		{
			InitializeComponent();
			lblProduct.Text = Application.ProductName + "\r\nVersion " + Application.ProductVersion + "\r\n" + Application.CompanyName;
			// A null licence is allowed and shows a hint instead. ExpiryDate uses the current
			// culture's long date format.
			lblLicence.Text = licence == null
				? "No licence is loaded. Start the application from File > Application > Start to load it."
				: "Licensed program: " + licence.ProgramName + "\r\nRegistered to: " + licence.RegisteredTo + "\r\nExpires: " + licence.ExpiryDate.ToLongDateString();
		}

		private void InitializeComponent()
		{
			this.lblProduct = new System.Windows.Forms.Label();
			this.lblLicence = new System.Windows.Forms.Label();
			this.btnOk = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblProduct
			// 
			this.lblProduct.Location = new System.Drawing.Point(12, 12);
			this.lblProduct.Name = "lblProduct";
			this.lblProduct.Size = new System.Drawing.Size(376, 50);
			this.lblProduct.TabIndex = 0;
			// 
			// lblLicence
			// 
			this.lblLicence.Location = new System.Drawing.Point(12, 70);
			this.lblLicence.Name = "lblLicence";
			this.lblLicence.Size = new System.Drawing.Size(376, 50);
			this.lblLicence.TabIndex = 1;
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(300, 130);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(88, 24);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "OK";
			// 
			// AboutBox
			// 
			this.AcceptButton = this.btnOk;
			this.ClientSize = new System.Drawing.Size(400, 166);
			this.Controls.Add(this.lblProduct);
			this.Controls.Add(this.lblLicence);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About";
			this.ResumeLayout(false);
		}
	}
}
