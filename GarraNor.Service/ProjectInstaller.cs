/*
 * Registers the scan service with the service control manager, running as LocalSystem with
 * automatic start. Install then writes the installer's command-line parameters into the service
 * executable's config file, including the database connection string. OnBeforeInstall stops an
 * existing service, ignoring any errors. OnAfterInstall starts the service, and OnBeforeUninstall
 * stops it if it is running.
 */
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration;

namespace GarraNor.Service
{
    /// <summary>
    /// Lets installation tools such as InstallUtil find this installer in the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Must end with a path separator, since the executable name is appended directly; for
            // example C:\Apps\ gives C:\Apps\GarraNor.Service.exe.
            string targetdir = Context.Parameters["targetdir"];

            string LogFilePath = Context.Parameters["LogFilePath"];
            string LogFileName = Context.Parameters["LogFileName"];
            string MaxLogFileSize = Context.Parameters["MaxLogFileSize"];
            string PingTimeout = Context.Parameters["PingTimeout"];
            string IntervalTime = Context.Parameters["IntervalTime"];
            string CollectorCacheInterval = Context.Parameters["CollectorCacheExpireInterval"];
            
            string DatabaseServer = Context.Parameters["DatabaseServer"];
            string DatabaseName = Context.Parameters["DatabaseName"];
            string DatabaseUser = Context.Parameters["DatabaseUser"];
            string DatabasePassword = Context.Parameters["DatabasePassword"];
            // Only an empty string gives false. Any other value, including a missing parameter
            // (which returns null), gives true.
            string RunInitialScan = Context.Parameters["RunInitialScan"] == string.Empty ? "false" : "true";

            string applicationPath = string.Format("{0}GarraNor.Service.exe", targetdir);
            Configuration config = ConfigurationManager.OpenExeConfiguration(applicationPath);

            // Each key must already exist in the config file; otherwise the indexer returns null
            // and setting Value throws.
            config.AppSettings.Settings["LogFilePath"].Value = LogFilePath;
            config.AppSettings.Settings["LogFileName"].Value = LogFileName;
            config.AppSettings.Settings["MaxLogFileSize"].Value = MaxLogFileSize;
            config.AppSettings.Settings["PingTimeout"].Value = PingTimeout;
            config.AppSettings.Settings["IntervalTime"].Value = IntervalTime;
            config.AppSettings.Settings["CollectorCacheExpireInterval"].Value = CollectorCacheInterval;
            config.AppSettings.Settings["RunInitialScan"].Value = RunInitialScan;

            // The connection string entry must already exist; the four parameters are inserted
            // into it unescaped.
            config.ConnectionStrings.ConnectionStrings["KnowITSQL"].ConnectionString = string.Format("Server={0};Database={1};Uid={2};Pwd={3}", 
                DatabaseServer,
                DatabaseName,
                DatabaseUser,
                DatabasePassword);

            // Writes the changes back to the executable's config file, which the service reads
            // through ConfigurationManager at runtime.
            config.Save();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);

            // Attempt to stop the service
            try
            {
                ServiceController controller = new ServiceController("GarraNorService");
                // Errors are ignored, for example when no service is installed yet on a first
                // install.
                controller.Stop();
            }
            catch
            {
                //If stopping fails, carry on regardless
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);


            ServiceController controller = new ServiceController("GarraNorService");
            // Not wrapped in a try block, so a failed start surfaces to the installer.
            controller.Start();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            ServiceController controller = new ServiceController("GarraNorService");
            // Calling Stop on a service that is already stopped would throw, hence the status
            // check.
            if (controller.Status != ServiceControllerStatus.Stopped)
                controller.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "Receives data from the GarraNor agents and runs periodic agentless scans on the network";
            this.serviceInstaller1.DisplayName = "GarraNor Service";
            this.serviceInstaller1.ServiceName = "GarraNorService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
