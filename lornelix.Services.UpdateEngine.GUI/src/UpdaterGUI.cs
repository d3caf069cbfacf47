/*
 * Runs an update engine either as a Windows service or inside this window, and shows one tab per
 * plugin the engine exposes. On first activation, Initialise creates a ServiceController and a
 * one-shot timer. The timer's callback runs CheckStatus on the UI thread: it connects to the
 * remoted engine when the service becomes Running and disconnects when it stops. The Service menu
 * starts, stops or restarts the service on worker threads, which wait up to 60 seconds for the new
 * state. The Application menu instead checks the licence and runs the engine in-process. The
 * controller object doubles as a lock between these paths, and _lastCheckedStatus, _UpdateEngine
 * and AsApplication record which mode is live; SetInterfaceStatus turns them into menu states.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.ServiceProcess;
using LorneLix.Licence.WinForms;
using LorneLix.Data.DatabaseAccess;
using System.Drawing;
using lornelix.UpdateEngine.DataService;
using Serilog;
using System.Text;
using System.ComponentModel;
using System.Linq;

namespace lornelix.Services.UpdateEngine
{
    /// <summary>
    /// Implements the engine's handler interface so the form can subscribe through AddSubscribtion
    /// and get the Started and Stopped callbacks further down, in either mode.
    /// </summary>
    public class UpdaterGUI : System.Windows.Forms.Form, lornelix.UpdateEngine.IUpdateEngineControllerHandler, IServiceManager
    {
        /// <summary>
        /// One static logger, tagged with this type as its source context, shared by every instance
        /// and by the static LogAndNotify.
        /// </summary>
        private static readonly ILogger _logger = Log.ForContext<UpdaterGUI>();
        #region fields
        /// <summary>
        /// Passed on to the in-process DataServiceUpdater and to OptionsForm; this class only hands
        /// it along.
        /// </summary>
        private readonly ApplicationSessionLogger _applicationSessionLogger;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem_File;
        private System.Windows.Forms.MenuItem menuItem_Service_Start;
        private System.Windows.Forms.MenuItem menuItem_Service_Stop;
        /// <summary>
        /// Backing field for Connected; Connect sets it true only after subscribing and building
        /// tabs succeed, and Disconnect clears it.
        /// </summary>
        private bool _connected = false;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.MenuItem menuItem_Separator;
        private System.Windows.Forms.MenuItem menuItem_Exit;
        private System.Windows.Forms.MenuItem menuItem_Tools;
        private System.Windows.Forms.MenuItem menuItem_InternetSettings;
        private System.Windows.Forms.MenuItem menuItem_Application;
        private System.Windows.Forms.MenuItem menuItem_Application_Start;
        private System.Windows.Forms.MenuItem menuItem_Service;
        private System.Windows.Forms.MenuItem menuItem_Application_Stop;
        private System.Windows.Forms.MenuItem menuItem_LicenseInformation;
        private System.Windows.Forms.MenuItem menuItem_Help;
        private System.Windows.Forms.MenuItem menuItem6;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.MenuItem menuAbout;
        private System.Windows.Forms.MenuItem menuContactSupport;
        private System.Windows.Forms.MenuItem menuLogs;
        private System.Windows.Forms.MenuItem menuDocumentation;
        private System.Windows.Forms.MenuItem menuDatabaseConnectionSettings;
        /// <summary>
        /// Static folder path computed in the constructor: two levels above CommonAppDataPath, plus
        /// a Common subfolder.
        /// </summary>
        private static string commonPath = null;
        /// <summary>
        /// Null until Initialise runs, and again if the user picks Ignore; when set it is also the
        /// lock object shared by the poller, the worker threads and the application start and stop
        /// paths.
        /// </summary>
        private ServiceController _UpdateServiceController = null;
        /// <summary>
        /// Holds either a remoting proxy for the service's engine (set by Connect) or a local
        /// engine (set by startApplication); null when neither is active.
        /// </summary>
        private lornelix.UpdateEngine.UpdateEngineController _UpdateEngine = null;
        #endregion
        #region private_methods
        /// <summary>
        /// Created with AutoReset false, so each tick fires once and CheckStatus restarts it; two
        /// polls can therefore never overlap.
        /// </summary>
        private System.Timers.Timer _serviceStatusMonitor;
        /// <summary>
        /// Starts at the enum's default of 0, which matches no ServiceControllerStatus member
        /// (Stopped is 1), so the first poll that sees Running counts as a change and connects.
        /// </summary>
        private ServiceControllerStatus _lastCheckedStatus;
        private readonly TimeSpan _statusCheckInterval = TimeSpan.FromSeconds(2);
        private readonly TimeSpan _maxStatusCheckInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Consecutive failed polls; it drives the back-off in GetStatusCheckSleepInterval and goes
        /// back to 0 after any poll that gets through without an exception.
        /// </summary>
        private int _errorCount = 0;
        /// <summary>
        /// Upper bound for the wait loops in _Startservice and _Stopservice, which poll in
        /// one-second slices.
        /// </summary>
        private readonly TimeSpan _ServiceStatusWaitTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Called from the status monitor thread to check the status of the service.
        /// </summary>
        public void CheckStatus()
        {
            // The outer catch covers failures outside the inner one, such as in
            // SetInterfaceStatus; both catches count the error so the next poll waits longer.
            try
            {
                // A local copy keeps the null check, the lock and the reads on one object even if
                // Initialise or Ignore replaces the field meanwhile.
                var serviceController = _UpdateServiceController;
                if (serviceController != null)
                {
                    // Defaults to the last known value, so when TryEnter fails the switch is
                    // skipped and nothing is treated as a transition.
                    var status = _lastCheckedStatus;
                    try
                    {
                        // Try to acquire lock to update status, but don't wait.
                        // This reduces the chance of another thread being blocked waiting
                        // for the service controller to initialise.
                        if (Monitor.TryEnter(serviceController))
                        {
                            try
                            {
                                // Skip updating status while we're running as an application
                                if (AsApplication)
                                {
                                    // Application mode leaves the service untouched: the timer is
                                    // restarted at its current interval and the method exits,
                                    // skipping the status update and the error reset. The finally
                                    // below still releases the lock.
                                    _serviceStatusMonitor.Start();
                                    return;
                                }
                                // ServiceController caches Status until Refresh is called, so
                                // without this the poll would keep seeing the old value.
                                serviceController.Refresh();
                                status = serviceController.Status;
                            }
                            finally
                            {
                                System.Threading.Monitor.Exit(serviceController);
                            }

                            // Connect and Disconnect fire only on a change against
                            // _lastCheckedStatus; pending and paused states leave the connection
                            // as it is.
                            switch (status)
                            {
                                case ServiceControllerStatus.StartPending:
                                case ServiceControllerStatus.ContinuePending:
                                case ServiceControllerStatus.PausePending:
                                case ServiceControllerStatus.Paused:
                                    break;

                                case ServiceControllerStatus.Running:
                                    if (status != _lastCheckedStatus)
                                    {
                                        // Example: the last poll saw Stopped and this one sees
                                        // Running, so the form attaches to the remoted engine
                                        // once; later Running polls match and skip this.
                                        Connect();
                                    }
                                    break;

                                case ServiceControllerStatus.Stopped:
                                case ServiceControllerStatus.StopPending:
                                    if (status != _lastCheckedStatus)
                                    {
                                        // StopPending followed by Stopped calls Disconnect twice;
                                        // the second call just clears tabs again, because
                                        // _UpdateEngine is already null.
                                        Disconnect();
                                    }
                                    break;
                            }
                        }
                        _errorCount = 0;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Failed to get service status");
                        _errorCount++;
                    }
                    // When the lock was busy or the status read failed, status still holds the
                    // last recorded value, so a later poll does not see a change that did not
                    // happen and does not Connect a second time.
                    _lastCheckedStatus = status;
                    // Runs on the UI thread here, since the timer callback uses Invoke, so the
                    // menus change directly.
                    SetInterfaceStatus();
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to get service status");
                _errorCount++;
            }

            // Example: after 3 failed polls the wait is 2 s times 8, so 16 s; after 8 failures 512
            // s passes the cap and 5 minutes is used.
            _serviceStatusMonitor.Interval = GetStatusCheckSleepInterval(_errorCount).TotalMilliseconds;
            _serviceStatusMonitor.Start();
        }

        /// <summary>
        /// Returns the interval to wait before repeating the status check, considering any prior errors.
        /// </summary>
        private TimeSpan GetStatusCheckSleepInterval(int errorCount)
        {
            // Doubles the base interval for each error: 2 s, 4 s, 8 s and so on, up to the
            // five-minute cap.
            var t = _statusCheckInterval.TotalMilliseconds * Math.Pow(2, errorCount);
            // A very large error count only pushes Math.Pow higher, even to infinity, which still
            // compares above the cap.
            if (t > _maxStatusCheckInterval.TotalMilliseconds)
            {
                return _maxStatusCheckInterval;
            }
            return TimeSpan.FromMilliseconds(t);
        }


        private System.ComponentModel.IContainer components;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Only an explicit Dispose disposes the menu container and the poll timer; the
            // finalizer path leaves managed objects alone.
            if ( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
                if (_serviceStatusMonitor != null)
                {
                    // Disposing the timer stops further Elapsed events, which would otherwise
                    // Invoke onto a disposed form.
                    _serviceStatusMonitor.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the File, Tools and Help menus, puts the status label in a panel docked at the
        /// top and fills the rest with the tab control. It also wires the Load, Activated and
        /// Closing handlers that drive start-up and shutdown.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
            this.menuItem_File = new System.Windows.Forms.MenuItem();
            this.menuItem_Application = new System.Windows.Forms.MenuItem();
            this.menuItem_Application_Start = new System.Windows.Forms.MenuItem();
            this.menuItem_Application_Stop = new System.Windows.Forms.MenuItem();
            this.menuItem_Service = new System.Windows.Forms.MenuItem();
            this.menuItem_Service_Start = new System.Windows.Forms.MenuItem();
            this.menuItem_Service_Stop = new System.Windows.Forms.MenuItem();
            this.menuItem_Separator = new System.Windows.Forms.MenuItem();
            this.menuItem_Exit = new System.Windows.Forms.MenuItem();
            this.menuItem_Tools = new System.Windows.Forms.MenuItem();
            this.menuItem_InternetSettings = new System.Windows.Forms.MenuItem();
            this.menuDatabaseConnectionSettings = new System.Windows.Forms.MenuItem();
            this.menuItem_LicenseInformation = new System.Windows.Forms.MenuItem();
            this.menuItem_Help = new System.Windows.Forms.MenuItem();
            this.menuAbout = new System.Windows.Forms.MenuItem();
            this.menuContactSupport = new System.Windows.Forms.MenuItem();
            this.menuLogs = new System.Windows.Forms.MenuItem();
            this.menuDocumentation = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.panel1 = new System.Windows.Forms.Panel();
            this.statusLabel = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem_File,
            this.menuItem_Tools,
            this.menuItem_Help});
            // 
            // menuItem_File
            // 
            this.menuItem_File.Index = 0;
            this.menuItem_File.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem_Application,
            this.menuItem_Service,
            this.menuItem_Separator,
            this.menuItem_Exit});
            this.menuItem_File.Text = "File";
            // 
            // menuItem_Application
            // 
            this.menuItem_Application.Index = 0;
            this.menuItem_Application.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem_Application_Start,
            this.menuItem_Application_Stop});
            this.menuItem_Application.Text = "Application";
            // 
            // menuItem_Application_Start
            // 
            this.menuItem_Application_Start.Index = 0;
            this.menuItem_Application_Start.Text = "Start";
            this.menuItem_Application_Start.Click += new System.EventHandler(this.menuItem_Application_Start_Click);
            // 
            // menuItem_Application_Stop
            // 
            this.menuItem_Application_Stop.Index = 1;
            this.menuItem_Application_Stop.Text = "Stop";
            this.menuItem_Application_Stop.Click += new System.EventHandler(this.menuItem_Application_Stop_Click);
            // 
            // menuItem_Service
            // 
            this.menuItem_Service.Index = 1;
            this.menuItem_Service.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem_Service_Start,
            this.menuItem_Service_Stop});
            this.menuItem_Service.Text = "Service";
            // 
            // menuItem_Service_Start
            // 
            this.menuItem_Service_Start.Index = 0;
            this.menuItem_Service_Start.Text = "Start";
            this.menuItem_Service_Start.Click += new System.EventHandler(this.menuItem_Service_Start_Click);
            // 
            // menuItem_Service_Stop
            // 
            this.menuItem_Service_Stop.Index = 1;
            this.menuItem_Service_Stop.Text = "Stop";
            this.menuItem_Service_Stop.Click += new System.EventHandler(this.menuItem_Service_Stop_Click);
            // 
            // menuItem_Separator
            // 
            this.menuItem_Separator.Index = 2;
            this.menuItem_Separator.Text = "-";
            // 
            // menuItem_Exit
            // 
            this.menuItem_Exit.Index = 3;
            this.menuItem_Exit.Text = "Exit";
            this.menuItem_Exit.Click += new System.EventHandler(this.menuItem_Exit_Click);
            // 
            // menuItem_Tools
            // 
            this.menuItem_Tools.Index = 1;
            this.menuItem_Tools.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem_InternetSettings,
            this.menuDatabaseConnectionSettings,
            this.menuItem_LicenseInformation});
            this.menuItem_Tools.Text = "Tools";
            // 
            // menuItem_InternetSettings
            // 
            this.menuItem_InternetSettings.Index = 0;
            this.menuItem_InternetSettings.Text = "Internet Settings";
            this.menuItem_InternetSettings.Click += new System.EventHandler(this.menuItem_InternetSettings_Click);
            // 
            // menuDatabaseConnectionSettings
            // 
            this.menuDatabaseConnectionSettings.Index = 1;
            this.menuDatabaseConnectionSettings.Text = "Database Connection Settings";
            this.menuDatabaseConnectionSettings.Click += new System.EventHandler(this.menuDatabaseConnectionSettings_Click);
            // 
            // menuItem_LicenseInformation
            // 
            this.menuItem_LicenseInformation.Index = 2;
            this.menuItem_LicenseInformation.Text = "License Information";
            this.menuItem_LicenseInformation.Click += new System.EventHandler(this.menuItem_LicenseInformation_Click);
            // 
            // menuItem_Help
            // 
            this.menuItem_Help.Index = 2;
            this.menuItem_Help.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuAbout,
            this.menuContactSupport,
            this.menuLogs,
            this.menuDocumentation});
            this.menuItem_Help.Text = "Help";
            // 
            // menuAbout
            // 
            this.menuAbout.Index = 0;
            this.menuAbout.Text = "About";
            this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
            // 
            // menuContactSupport
            // 
            this.menuContactSupport.Index = 1;
            this.menuContactSupport.Text = "Contact Support";
            this.menuContactSupport.Click += new System.EventHandler(this.menuContactSupport_Click);
            // 
            // menuLogs
            // 
            this.menuLogs.Index = 2;
            this.menuLogs.Text = "Logs";
            this.menuLogs.Click += new System.EventHandler(this.menuLogs_Click);
            // 
            // menuDocumentation
            // 
            this.menuDocumentation.Index = 3;
            this.menuDocumentation.Text = "Documentation";
            this.menuDocumentation.Click += new System.EventHandler(this.menuDocumentation_Click);
            // 
            // menuItem6
            // 
            this.menuItem6.Index = -1;
            this.menuItem6.Text = "";
            // 
            // tabControl1
            // 
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 34);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(1016, 679);
            this.tabControl1.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.statusLabel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1016, 34);
            this.panel1.TabIndex = 1;
            // 
            // statusLabel
            // 
            this.statusLabel.BackColor = System.Drawing.SystemColors.Info;
            this.statusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.statusLabel.Location = new System.Drawing.Point(0, 0);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(1016, 24);
            this.statusLabel.TabIndex = 0;
            this.statusLabel.Text = "Please wait...";
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UpdaterGUI
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1016, 713);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel1);
            this.Menu = this.mainMenu1;
            this.Name = "UpdaterGUI";
            this.Text = "{Program Name}";
            this.Activated += new System.EventHandler(this.UpdaterGUI_Activated);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.UpdaterGUI_Closing);
            this.Load += new System.EventHandler(this.UpdaterGUI_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Computes the shared folder before building controls; Initialise is held back until the
        /// form is first activated, so its dialogs have a visible owner.
        /// </summary>
        public UpdaterGUI(ApplicationSessionLogger applicationSessionLogger)
        {
            _applicationSessionLogger = applicationSessionLogger;
            _logger.Information("Creating an instance of the UpdaterGUI");

            // Application.CommonAppDataPath ends in company, product and version folders; two
            // GetParent calls climb back to the company folder, and Common is appended with a
            // trailing separator.
            commonPath = System.IO.Directory.GetParent(System.Windows.Forms.Application.CommonAppDataPath).ToString();
            commonPath = System.IO.Directory.GetParent(commonPath).ToString();
            commonPath = commonPath + "\\Common\\";
            // Creates the folder on first run so later code can rely on it existing.
            if (!System.IO.Directory.Exists(commonPath))
                System.IO.Directory.CreateDirectory(commonPath);

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Set after InitializeComponent so the designer code cannot overwrite the icon from
            // settings.
            this.Icon = Properties.Settings.Default.ApplicationIcon;
        }

        /// <summary>
        /// The form is handed to the remote engine through AddSubscribtion, so its callbacks depend
        /// on this lease never expiring.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Normally this changes to a 5 minute limited lease.  This overrides and sets the lease to unmanaged.
            // Without this, the updater must be restarted regularly.
            return null;
        }

        /// <summary>
        /// True when connected to the remote service process
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        /// <summary>
        /// Set at the very start of Initialise because the MessageBox shown there re-activates the
        /// form when it closes; without it, Activated would start Initialise again.
        /// </summary>
        bool HasInitialised = false;

        private void Initialise()
        {
            HasInitialised = true;

            // The service is found by the name kept in application settings.
            var serviceName = Properties.Settings.Default.ServiceName;

            // Retry repeats the whole body, creating a new controller and timer each time. The
            // timer from the failed attempt is disposed first, so only one polls.
            while (true)
            {
                try
                {
                    // The null-conditional skips disposal on the first pass, when no timer exists
                    // yet.
                    _serviceStatusMonitor?.Dispose();
                    _UpdateServiceController = new ServiceController(serviceName);
                    _serviceStatusMonitor = new System.Timers.Timer(_statusCheckInterval.TotalMilliseconds);
                    _serviceStatusMonitor.AutoReset = false;
                    _serviceStatusMonitor.Elapsed += _serviceStatusMonitor_Elapsed;
                    // The timer starts before the Status read, so with Ignore the poller keeps
                    // running and simply finds no controller on each tick.
                    _serviceStatusMonitor.Start();

                    // The value is discarded; the read exists only to throw when the named service
                    // cannot be reached, sending control to the retry prompt.
                    var status = _UpdateServiceController.Status;
                }
                catch (Exception)
                {
                    var result = MessageBox.Show(this, "Unable to connect to service '" + serviceName + "' on Local Computer", "Failed to connect", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
                    switch (result)
                    {
                        case DialogResult.Abort:
                            // Exit only queues the shutdown; control still breaks out of the loop
                            // and reaches Referesh below.
                            Application.Exit();
                            break;
                        case DialogResult.Retry:
                            continue;
                        case DialogResult.Ignore:
                            // With no controller, SetInterfaceStatus shows "Service not detected"
                            // and offers only application mode.
                            _UpdateServiceController = null;
                            break;
                    }
                }
                break;
            }
            // Connects at once if the service is already running, instead of waiting up to two
            // seconds for the first poll.
            Referesh();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Invoke blocks until CheckStatus has finished on the UI
        /// thread, and CheckStatus restarts the timer.
        /// </summary>
        private void _serviceStatusMonitor_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // need to check service status on the GUI thread because it may trigger a UI control access at some point
                this.Invoke(new MethodInvoker(() => CheckStatus()));
            }
            catch (Exception)
            {
                // prevent unhandled exception when app is closing
            }
        }

        #region Form Events

        private void UpdaterGUI_Activated(object sender, EventArgs e)
        {
            // Activated fires every time the window gains focus; the flag limits Initialise to the
            // first time.
            if (!HasInitialised)
            {
                Initialise();
            }
        }

        private void UpdaterGUI_Load(object sender, System.EventArgs e)
        {
            // Builds the title from the assembly's product and company attributes and the
            // configured Url setting.
            this.Text = Application.ProductName + @" by " + Application.CompanyName + @" - " + Properties.Settings.Default.Url;
        }


        private void UpdaterGUI_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Only an in-process engine is stopped when the window closes; in service mode the
                // service keeps running and the form just goes away.
                if (AsApplication)
                {
                    if (_UpdateEngine != null)
                    {
                        _UpdateEngine.Stop();
                        _UpdateEngine.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during close");
            }
        }

        #endregion

        #endregion



        #region menu_items

        /// <summary>
        /// True while the engine runs inside this process. CheckStatus then skips polling,
        /// SetInterfaceStatus shows the application menus, and Closing stops the engine.
        /// </summary>
        internal bool AsApplication = false;

        /// <summary>
        /// Shows the menus for the current state first, then connects if the service is running.
        /// The lock is reentrant, so calls that already hold it, such as _Restartservice, get
        /// through.
        /// </summary>
        private void Referesh()
        {
            SetInterfaceStatus();

            var serviceController = _UpdateServiceController;
            if (serviceController != null)
            {
                lock (serviceController)
                {
                    serviceController.Refresh();
                    if (serviceController != null && serviceController.Status == ServiceControllerStatus.Running)
                    {
                        // _Startservice has already stored Running in _lastCheckedStatus before it
                        // calls here, so the next poll sees no change and does not connect again.
                        Connect();
                    }
                }
            }
        }

        private void SetInterfaceStatus()
        {
            // Reached from the service start, stop and restart threads through Referesh. The
            // controls are only changed on the UI thread, so the call is re-posted there.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(SetInterfaceStatus));
                return;
            }

            // Application mode offers only Application Stop, so the engine cannot be started twice
            // or run beside the service.
            if (AsApplication)
            {
                statusLabel.Text = "Running as application";
                menuItem_Application.Enabled = true;
                menuItem_Application_Start.Enabled = false;
                menuItem_Application_Stop.Enabled = true;
                menuItem_Service.Enabled = false;
                menuItem_Service_Start.Enabled = false;
                menuItem_Service_Stop.Enabled = false;

            }
            else
            {
                var serviceController = _UpdateServiceController;
                if (serviceController != null)
                {
                    // Reads the controller's cached status; fresh values come from Refresh in
                    // CheckStatus, Referesh and the worker threads.
                    statusLabel.Text = String.Format("Service status: {0}", serviceController.Status);
                    switch (serviceController.Status)
                    {
                        // In any running, pending or paused state only Service Stop is enabled;
                        // the Application menu is disabled so a local engine cannot run alongside
                        // the service.
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.Running:
                        case ServiceControllerStatus.ContinuePending:
                        case ServiceControllerStatus.PausePending:
                        case ServiceControllerStatus.Paused:
                            menuItem_Application.Enabled = false;
                            menuItem_Application_Start.Enabled = false;
                            menuItem_Application_Stop.Enabled = false;
                            menuItem_Service.Enabled = true;
                            menuItem_Service_Start.Enabled = false;
                            menuItem_Service_Stop.Enabled = true;
                            break;
                        // A stopped or stopping service allows either starting it again or running
                        // the engine in-process.
                        case ServiceControllerStatus.Stopped:
                        case ServiceControllerStatus.StopPending:
                            menuItem_Application.Enabled = true;
                            menuItem_Application_Start.Enabled = true;
                            menuItem_Application_Stop.Enabled = false;
                            menuItem_Service.Enabled = true;
                            menuItem_Service_Start.Enabled = true;
                            menuItem_Service_Stop.Enabled = false;
                            break;

                    }
                }
                else
                {
                    // Without a controller only the in-process start is offered.
                    statusLabel.Text = "Service not detected";
                    menuItem_Application.Enabled = true;
                    menuItem_Application_Start.Enabled = true;
                    menuItem_Application_Stop.Enabled = false;
                    menuItem_Service.Enabled = false;
                    menuItem_Service_Start.Enabled = false;
                    menuItem_Service_Stop.Enabled = false;
                }
            }

        }


        private delegate void CreateInterfacesDelegate();
        /// <summary>
        /// Rebuilds one tab per plugin from the current engine. Connect, startApplication and the
        /// Started callback call it from any thread, so it re-posts itself to the UI thread.
        /// </summary>
        private void CreateInterfaces()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(CreateInterfaces));
                return;
            }
            
            // Clearing first means repeated calls replace the tabs instead of stacking duplicates;
            // a null engine therefore leaves no tabs at all.
            DestroyInterfaces();

            if (_UpdateEngine == null)
            {
                return;
            }

            var pluginDetails = _UpdateEngine.updaterPlugins;

            if (pluginDetails != null)
            {
                for(int i = 0; i < pluginDetails.Count; i++)
                {
                    // Each plugin gets its own try, so one plugin that fails to build its view is
                    // logged and the others still get tabs.
                    try
                    {
                        var plugin = (lornelix.UpdateEngine.IUpdater)pluginDetails[i];
                        var type = plugin.InterfaceType;

                        // The view type named by the plugin is created by name from its own
                        // assembly with its parameterless constructor; a null result, as when the
                        // type isn't found there, simply adds no tab.
                        var pluginAssembly = System.Reflection.Assembly.GetAssembly(type);
                        System.Diagnostics.Debug.Write(" CreateInterfaces Assembly Location: " + pluginAssembly.Location);
                        var pluginInterface = (lornelix.UpdateEngine.UpdaterInterface)pluginAssembly.CreateInstance(type.FullName);
                        if (pluginInterface != null)
                        {
                            var tabPage = new System.Windows.Forms.TabPage(plugin.Name);
                            this.tabControl1.TabPages.Add(tabPage);
                            // The view is linked to its plugin before it is docked and added to
                            // the tab.
                            pluginInterface.AddSubscribtion(plugin);
                            pluginInterface.Dock = DockStyle.Fill;
                            tabPage.Controls.Add(pluginInterface);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error in CreateInterfaces");
                    }

                }
            }
        }

        /// <summary>
        /// From a worker thread this only queues the clear, so the tabs may still exist briefly
        /// after the call returns.
        /// </summary>
        private void DestroyInterfaces()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(DestroyInterfaces));
                return;
            }

            this.tabControl1.TabPages.Clear();
        }

        /// <summary>
        /// Runs on a worker thread from Startservice. Holding the controller lock for the whole
        /// start makes the poller's TryEnter fail, so polls skip until the outcome is recorded.
        /// </summary>
        private void _Startservice()
        {
            _logger.Information("[{ProductName}]. Starting the service.", Application.ProductName);
            
            ThreadSafeSetCursor(System.Windows.Forms.Cursors.WaitCursor);
            try
            {
                var serviceController = _UpdateServiceController;
                // There is no null check here: with no controller the lock throws and the catch
                // reports it. The Service menu is disabled in that state anyway.
                lock (serviceController)
                {
                    // as of .Net Framwork 3.5 The status can be wrong and is not consistantly updated
                    // i.e. read this thread at patches.org or MS at http://support.microsoft.com/kb/875280
                    serviceController.Start();
                    DateTime commenced = DateTime.Now;
                    // Waits in one-second slices, refreshing each time, until the status leaves
                    // StartPending or 60 s pass. Example: a service that reaches Running after 5 s
                    // ends the loop on about the fifth slice.
                    while(((commenced + _ServiceStatusWaitTimeout) > DateTime.Now))
                    {
                        try
                        {
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(1));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                        }
                        serviceController.Refresh();
                        if (serviceController.Status != ServiceControllerStatus.StartPending)
                        {
                            break;
                        }
                    }
                    serviceController.Refresh();
                    var status = serviceController.Status;
                    // Running is success; a service still pending after the timeout, or one that
                    // stopped, gets a warning; any other state throws into the catch below.
                    switch (status)
                    {
                        case ServiceControllerStatus.Running:
                            break;
                        case ServiceControllerStatus.StartPending:
                            _logger.Warning("Service did not start in the expected time. Service status was {0}", status);
                            System.Windows.Forms.MessageBox.Show("Service did not start in the expected time.  This might happen because depenant services are not yet running or the service is having trouble connecting to the database or internet. Check logs and try starting the  updater in application mode for more information.");
                            break;
                        case ServiceControllerStatus.Stopped:
                        case ServiceControllerStatus.StopPending:
                            _logger.Warning("Service stopped unexpectedly. Service status was {0}", status);
                            System.Windows.Forms.MessageBox.Show("Service stopped unexpectedly, check logs for more information.");
                            break;
                        default:
                            // status == ServiceControllerStatus.Paused
                            throw (new ApplicationException("Service entered an unexpected state, check logs for more information."));
                    }
                    // Recording the outcome stops the next poll from treating it as a change;
                    // after an exception it is not recorded.
                    _lastCheckedStatus = status;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error Starting Service");
                DisplayException(ex);
            }

            // Refreshed in a separate try so the menus and connection update even when the start
            // failed.
            try
            {
                Referesh();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
                DisplayException(ex);
            }
            ThreadSafeSetCursor(System.Windows.Forms.Cursors.Default);
        }

        /// <summary>
        /// Invoke is synchronous, so a worker thread waits here until the user closes the dialog.
        /// Example: A with inner B with inner C shows "A", "-&gt; B", "--&gt; C", a blank line and
        /// the log hint.
        /// </summary>
        private void DisplayException(Exception ex)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => DisplayException(ex)));
                return;
            }

            var message = new StringBuilder();
            message.AppendLine(ex.Message);
            var inner = ex.InnerException;
            int indent = 0;
            while (inner != null)
            {
                indent++;
                for (int i = 0; i < indent; i++)
                {
                    message.Append("-");
                }
                message.Append("> ");
                message.AppendLine(inner.Message);
                inner = inner.InnerException;
            }
            message.AppendLine();
            message.AppendLine("Check logs for more information.");

            MessageBox.Show(this, message.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Disconnects first so the tabs and the remote subscription are dropped before the service
        /// goes away, then waits under the lock like _Startservice does.
        /// </summary>
        private void _Stopservice()
        {
            _logger.Information("Stopping the service");
            ThreadSafeSetCursor(System.Windows.Forms.Cursors.WaitCursor);
            try
            {
                Disconnect();
                var serviceController = _UpdateServiceController;
                if (serviceController != null)
                {
                    lock (serviceController)
                    {
                        // as of .Net Framwork 3.5 The status can be wrong an is not consistantly updated
                        // i.e. read this thread at patches.org or MS at 
                        serviceController.Stop();

                        DateTime commenced = DateTime.Now;
                        // Waits in one-second slices until the status leaves StopPending or 60 s
                        // pass.
                        while (((commenced + _ServiceStatusWaitTimeout) > DateTime.Now))
                        {
                            try
                            {
                                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(1));
                            }
                            catch (System.ServiceProcess.TimeoutException)
                            {
                            }
                            serviceController.Refresh();
                            if (serviceController.Status != ServiceControllerStatus.StopPending)
                            {
                                break;
                            }
                        }
                        serviceController.Refresh();
                        var status = serviceController.Status;
                        switch (status)
                        {
                            case ServiceControllerStatus.Stopped:
                                break;
                            case ServiceControllerStatus.StopPending:
                                _logger.Warning("Service did not stop in the expected time. Service status was {0}", status);
                                System.Windows.Forms.MessageBox.Show("Service did not stop in the expected time.  This might happen because the service is having trouble connecting to the database or internet. Check logs for more information.");
                                break;
                            // Running or StartPending after a stop request means something started
                            // the service again; the user is warned and the status is recorded.
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.Running:
                                _logger.Warning("Service did not respond to the stop request as expected. Service status was {0}", status);
                                System.Windows.Forms.MessageBox.Show("Service did not respond to the stop request as expected. It may have been restarted by an external process.  Check logs for more information.");
                                break;
                            default:
                                // ServiceControllerStatus.Paused:
                                throw (new ApplicationException(String.Format("Service entered an unexpected state. Service status was {0}", status)));
                        }
                        _lastCheckedStatus = status;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
                DisplayException(ex);
            }
            try
            {
                Referesh();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
                DisplayException(ex);
            }
            ThreadSafeSetCursor(System.Windows.Forms.Cursors.Default);
        }

        /// <summary>
        /// Stop and then start run in order on this one worker thread. The outer lock is reentrant,
        /// so the inner locks succeed and the poller stays out for the whole restart.
        /// </summary>
        private void _Restartservice()
        {
            _logger.Information("Restarting the service");
            ThreadSafeSetCursor(System.Windows.Forms.Cursors.WaitCursor);
            try
            {
                Disconnect();
                var serviceController = _UpdateServiceController;
                if (serviceController != null)
                {
                    lock (serviceController)
                    {
                        // as of .Net Framwork 3.5 The status can be wrong an is not consistantly updated
                        // i.e. read this thread at patches.org or MS at 

                        _Stopservice();
                        _Startservice();
                    }
                }
                else
                {
                    // With no controller it only refreshes the menus.
                    Referesh();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
                DisplayException(ex);
            }
            ThreadSafeSetCursor(System.Windows.Forms.Cursors.Default);
        }

        /// <summary>
        /// A new foreground thread keeps the UI responsive during the up-to-60-second wait and
        /// keeps the process alive until the start finishes.
        /// </summary>
        private void Startservice()
        {
            _logger.Information("Creating thread to start service");
            var action = new ThreadStart(_Startservice);
            var thread = new Thread(action);
            _logger.Information("Starting start service thread");
            thread.Start();
        }

        private void Stopservice()
        {
            _logger.Information("Creating thread to stop service");
            var action = new ThreadStart(_Stopservice);
            var thread = new Thread(action);
            _logger.Information("Starting stop service thread");
            thread.Start();
        }

        /// <summary>
        /// Same pattern as Startservice, but public, so code holding this form can trigger a
        /// restart.
        /// </summary>
        public void Restartservice()
        {
            _logger.Information("Creating thread to restart service");
            var action = new ThreadStart(_Restartservice);
            var thread = new Thread(action);
            _logger.Information("Starting restart service thread");
            thread.Start();
        }



        private delegate void ThreadSafeSetCursorDelegate(System.Windows.Forms.Cursor toSet);
        /// <summary>
        /// BeginInvoke only queues the change, so a worker thread's cursor change may land after
        /// the thread has moved on.
        /// </summary>
        private void ThreadSafeSetCursor(System.Windows.Forms.Cursor toSet)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new ThreadSafeSetCursorDelegate(ThreadSafeSetCursor), new object[] { toSet });
            }
            else
            {
                this.Cursor = toSet;
            }
        }

        #endregion



        /// <summary>
        /// Engine callback: recording Running keeps the poller from connecting again, and
        /// CreateInterfaces moves itself to the UI thread if the callback arrives on another one.
        /// </summary>
        public void updateEngine_UpdateEngineControllerStarted(Object sender, EventArgs e)
        {
            _lastCheckedStatus = ServiceControllerStatus.Running;
            CreateInterfaces();
        }


        /// <summary>
        /// Recording Stopped keeps the poller from calling Disconnect again when the service
        /// reports Stopped.
        /// </summary>
        public void updateEngine_UpdateEngineControllerStopped(Object sender, EventArgs e)
        {
            _lastCheckedStatus = ServiceControllerStatus.Stopped;
            DestroyInterfaces();
        }


        /// <summary>
        /// Activator.GetObject only builds a remoting proxy; the first real call, AddSubscribtion,
        /// is where an unreachable service fails and lands in the catch.
        /// </summary>
        private void Connect()
        {
            _logger.Information("Connecting to remoted UpdateEngine");
            string connectionString = Properties.Settings.Default.ServiceRemotingLocation;
            try
            {
                _UpdateEngine = (lornelix.UpdateEngine.UpdateEngineController)Activator.GetObject(
                    typeof(lornelix.UpdateEngine.UpdateEngineController),
                    connectionString);

                // A remote connection means the form is in service mode, so any earlier
                // application flag is cleared.
                AsApplication = false;
                _UpdateEngine.AddSubscribtion(this);
                CreateInterfaces();
                // Connected becomes true only after subscribing and creating the tabs succeed.
                Connected = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                Connected = false;
            }
        }


        /// <summary>
        /// Clears the tabs, then unsubscribes and drops the engine if one is held. Exceptions from
        /// RemoveSubscribtion go to the caller's catch.
        /// </summary>
        private void Disconnect()
        {
            _logger.Information("Disconnecting from remoted UpdateEngine");
            DestroyInterfaces();
            if (_UpdateEngine != null)
            {
                _UpdateEngine.RemoveSubscribtion(this);
                _UpdateEngine = null;
            }
            Connected = false;
        }

        #region event_handlers
        private void menuItem_Service_Start_Click(object sender, System.EventArgs e)
        {
            Startservice();
        }

        private void menuItem_Service_Stop_Click(object sender, System.EventArgs e)
        {
            Stopservice();
        }

        private void menuItem_Exit_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void menuItem_InternetSettings_Click(object sender, EventArgs e)
        {
            string serialisedSettings;
            try
            {
                // A failed read is logged and null is passed on to DeserializeSettings before the
                // settings dialog opens.
                serialisedSettings = lornelix.Configuration.ConfigurationManager.ReadSetting("HttpSettings");
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to read HttpSettings, using defaults.");
                serialisedSettings = null;
            }
            LorneLix.Net.Http.HttpEngine.DeserializeSettings(serialisedSettings);
            LorneLix.Net.Http.HttpEngine.ShowSettingsDialog(this);
        }

        /// <summary>
        /// Static and set only by startApplication; stopApplication disposes and clears it. The
        /// licence, About and support menus read it to find the current licence.
        /// </summary>
        internal static LicenceRunner LicenceRunner
        {
            get;
            private set;
        }

        private void startApplication()
        {
            try
            {
                // The lock keeps the poller and the service worker threads out; with no controller
                // a fresh object is locked, so it is never contended. While a service start or
                // stop holds the lock, the UI thread waits here.
                lock (_UpdateServiceController ?? new object())
                {
                    this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

                    DataAccessManager.DialogOwner = this;
                    _logger.Information("Starting License");
                    LicenceRunner = new LicenceRunner(this, UpdaterService.GetProgramInfoForService());
                    // If the licence check does not end in a running state, the method returns
                    // without creating an engine; finally still resets the cursor.
                    if (!LicenceRunner.Running)
                    {
                        return;
                    }
                    var licence = LicenceRunner.LicenceManager.Licence;
                    if (licence == null)
                    {
                        _logger.Warning("Could not start application; no Licence available but LicenceRunner.Running was true.");
                        return;
                    }
                    _logger.Information("Creating UpdateEngineController");
                    _UpdateEngine = new lornelix.UpdateEngine.UpdateEngineController();
                    // Set before Start, so a failure in Start or later is undone in the catch
                    // together with the engine.
                    AsApplication = true;
                    _logger.Information("Starting UpdateEngineController");
                    _UpdateEngine.Start(new lornelix.UpdateEngine.DataService.DataServiceUpdater(licence, _applicationSessionLogger), licence.ProgramName);
                    _logger.Information("Adding subscription to UpdateEngineController");
                    // Subscribing adds the form as a handler; the tabs are built by the direct
                    // call below rather than by waiting for a callback.
                    _UpdateEngine.AddSubscribtion(this);
                    _logger.Information("Creating Interfaces");
                    CreateInterfaces();
                    // With AsApplication now true, this switches the menus to the application
                    // layout.
                    Referesh();
                }   
            }
            catch (Exception ex)
            {
                _UpdateEngine?.Dispose();
                // The disposed engine is dropped and application mode cleared, so the poller
                // resumes service checks and the menus offer Start again.
                _UpdateEngine = null;
                AsApplication = false;
                _logger.Error(ex, "Error while doing something related to starting the application.");
                MessageBox.Show(this, ex.Message, "An error occurred.");
            }
            finally
            {
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Picks the remote proxy when the service reports Running and a new local engine
        /// otherwise. With no controller the Status read throws, which is logged, and _UpdateEngine
        /// is left as it was.
        /// </summary>
        private void getUpdateEngineController()
        {
            string connectionString = Properties.Settings.Default.ServiceRemotingLocation;
            try
            {
                if (_UpdateServiceController.Status == ServiceControllerStatus.Running)
                {
                    _UpdateEngine = (lornelix.UpdateEngine.UpdateEngineController)Activator.GetObject(
                        typeof(lornelix.UpdateEngine.UpdateEngineController),
                        connectionString);
                }
                else
                {
                    _UpdateEngine = new lornelix.UpdateEngine.UpdateEngineController();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
            }
        }

        /// <summary>
        /// Acts only in application mode. It unsubscribes and removes the tabs before stopping and
        /// disposing the engine, then releases the licence and switches the menus back.
        /// </summary>
        private void stopApplication()
        {
            try
            {
                lock (_UpdateServiceController ?? new object())
                {
                    this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

                    if (AsApplication)
                    {
                        _logger.Information("UpdateEngine.RemoveSubscribtion");
                        _UpdateEngine.RemoveSubscribtion(this);
                        DestroyInterfaces();
                        _logger.Information("Stopping UpdateEngine");
                        _UpdateEngine.Stop();
                        _logger.Information("Disposing UpdateEngine");
                        _UpdateEngine.Dispose();
                        _logger.Information("Stopping License");
                        // The licence is released only after the engine is stopped.
                        if(LicenceRunner != null) {
                            LicenceRunner.Dispose();
                            LicenceRunner = null;
                        }

                        // Cleared last, so an exception in any earlier step leaves application
                        // mode set.
                        AsApplication = false;
                        Referesh();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error");
                // Application mode stays set, so Stop can be tried again; the user is told why.
                DisplayException(ex);
            }
            finally
            {
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        private void menuItem_Application_Start_Click(object sender, System.EventArgs e)
        {
            startApplication();
        }

        private void menuItem_Application_Stop_Click(object sender, System.EventArgs e)
        {
            stopApplication();
        }

        private void menuItem_LicenseInformation_Click(object sender, System.EventArgs e)
        {
            try
            {
                // No licence is loaded before File > Application > Start, and never in service
                // mode. The catch then tells the user so, as it does for failures while building
                // the form.
                var licence = LicenceRunner?.LicenceManager?.Licence;
                if (licence == null)
                {
                    throw new InvalidOperationException("No licence is loaded.");
                }

                // Shown modeless with the licence's product, version, owner, long-form expiry date
                // in the current culture and licence name.
                var licenceForm = new LicenseForm(System.Windows.Forms.Application.ProductName, licence.Product, licence.ProgramVersion, licence.RegisteredTo, licence.ExpiryDate.ToLongDateString(), licence.LicenceName);
                licenceForm.Show();
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("The ez2UpdateAustralia Updater is not currently running, or has been started as a service and cannot access your licence information. Please start the updater by navigating to 'File > Application > Start' and try again.",
                    "Cannot access licence information unless running as an application", MessageBoxButtons.OK);
            }
        }

        private void menuAbout_Click(object sender, EventArgs e)
        {
            _logger.Information("User Action: About box");
            // In service mode, or before an application start, the About box gets a null licence.
            var licence = LicenceRunner?.LicenceManager?.Licence;
            var aboutBox = new AboutBox(licence);
            aboutBox.ShowDialog();
        }

        private void menuLogs_Click(object sender, EventArgs e)
        {
            try
            {
                _logger.Information("User Action: Logs");
                // The logs folder path comes from Startup and is opened through Process.Start; any
                // failure is logged and shown.
                var logFolder = Startup.GetLogsDirectory();
                System.Diagnostics.Process.Start(logFolder);
            }
            catch (Exception ex)
            {
                LogAndNotify(ex, "Unable to open logs folder.");
            }
        }

        private void menuDocumentation_Click(object sender, EventArgs e)
        {
            try
            {
                _logger.Information("User Action: Documentation");
                System.Diagnostics.Process.Start(@"http://install.updater.example/ez2update-downloads/");
            }
            catch (Exception ex)
            {
                LogAndNotify(ex, "Unable to launch documentation URL.");
            }
        }

        private void menuContactSupport_Click(object sender, EventArgs e)
        {
            try
            {
                _logger.Information("User Action: Contact support");
                var mailTo = GetMailTo();
                // UseShellExecute hands the mailto URI to the system's registered mail handler
                // instead of running it as a program.
                var emailStartInfo = new System.Diagnostics.ProcessStartInfo(mailTo) { UseShellExecute = true };
                System.Diagnostics.Process.Start(emailStartInfo);

            }
            catch (Exception ex)
            {
                LogAndNotify(ex, "Unable to launch email program.");
            }
        }
        
        private void menuDatabaseConnectionSettings_Click(object sender, EventArgs e)
        {
            var form = new OptionsForm(_applicationSessionLogger);
            // Display shows the options form; IsRestartRequested is read once it has closed.
            form.Display();
            if (form.IsRestartRequested)
            {
                // Relaunches the entry executable with the arguments this one was started with, and
                // then closes this window. GetCommandLineArgs includes the program path as its first
                // element, so that element is skipped.
                System.Diagnostics.Process.Start(Assembly.GetEntryAssembly().Location, string.Join(" ", Environment.GetCommandLineArgs().Skip(1)));
                Close();
            }
        }

        #endregion


        /// <summary>
        /// Without a loaded licence the subject carries the product name and version; with one it
        /// carries the licence's program name, ID and version.
        /// </summary>
        private string GetMailTo()
        {
            var licence = LicenceRunner?.LicenceManager?.Licence;
            if (licence == null)
                return $"mailto:support@updater.example?subject={Application.ProductName} Support Request - Version {Application.ProductVersion}&body=Please provide more details about the problem you are experiencing, and your contact details.";
            else
                return $"mailto:support@updater.example?subject={licence.ProgramName} Support Request from Licence ID {licence.LicenceId} - Version {licence.ProgramVersion}&body=Please provide more details about the problem you are experiencing, and your contact details.";
        }

        /// <summary>
        /// Logs the exception at Information level, then shows only the friendly message, not the
        /// exception text.
        /// </summary>
        private static void LogAndNotify(Exception exception, string message)
        {
            _logger.Information(exception, message);
            System.Windows.Forms.MessageBox.Show(message);
        }
    }
}
