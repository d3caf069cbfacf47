/*
 * Registers the update service with Windows when an installer tool runs this assembly.
 * InitializeComponent builds two installers, one for the process account (LocalSystem) and one for
 * the service itself (automatic start), and adds both to Installers. The constructor then replaces
 * the hardcoded names with the configured service name. After the service is installed, the
 * AfterInstall handler uses WMI to enable desktop interaction on it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Management;
namespace lornelix.Services.UpdateEngine
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            // Must run first, because it creates serviceInstaller and assigns hardcoded names that
            // the next lines overwrite.
            InitializeComponent();
			// Get the install service name
            serviceInstaller.DisplayName = Properties.Settings.Default.ServiceName;
            // UpdaterService sets its ServiceName from this same setting, so the installed entry
            // matches the running service.
            serviceInstaller.ServiceName = Properties.Settings.Default.ServiceName;
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.DisplayName = "ez2updateAustraliaService";
            this.serviceInstaller.ServiceName = "ez2updateAustraliaService";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

        }
        #endregion

        #endregion

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Allow the service to interact with the desktop
            ConnectionOptions co = new ConnectionOptions();
            co.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope ms = new ManagementScope(@"root\CIMV2", co);
            ms.Connect();
            // The WMI object path uses the name set in the constructor, so it targets the service
            // just installed.
            ManagementObject Service = new ManagementObject(@"Win32_Service.Name='" + this.serviceInstaller.ServiceName + "'");
            ManagementBaseObject inParam = Service.GetMethodParameters("Change");
            inParam["DesktopInteract"] = true;
            Service.InvokeMethod("Change", inParam, null);
        }
    }
}
