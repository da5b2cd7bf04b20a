using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Forms;

using Galvetro.Mediator;

namespace Galvetro.Mediator
{
    /// <summary>
    /// Installer for the mediator service.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// SavedState key that lets rollback tell whether the install got as far as WMI
        /// registration.
        /// </summary>
        public const string RegisteredWithWMI = "wmiregistered";

        private ServiceProcessInstaller MediatorServiceProcessInstaller;
        private ServiceInstaller MediatorServiceInstaller;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
        {
            this.MediatorServiceProcessInstaller = new ServiceProcessInstaller();
            this.MediatorServiceInstaller = new ServiceInstaller();
            // MediatorServiceProcessInstaller
            this.MediatorServiceProcessInstaller.Password = null;
            try
            {
                this.MediatorServiceProcessInstaller.Username = WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                // GetCurrent() may throw an exception if we are runnig under a local system account 
                // with status "cannot impersonate while unattended". We'll then fallback to the most 
                // secure alternative here; username=null. This will prompt the user for username at 
                // install. Hack!
                this.MediatorServiceProcessInstaller.Username = null;
            }

            // MediatorServiceInstaller
            this.MediatorServiceInstaller.ServiceName = "Galvetro Mediator";
            this.MediatorServiceInstaller.ServicesDependedOn = new string[] {"Live Communications Server"};
            this.MediatorServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.MediatorServiceInstaller.BeforeUninstall += new InstallEventHandler(MediatorServiceInstaller_BeforeUninstall);
            this.MediatorServiceInstaller.AfterInstall += new InstallEventHandler(MediatorServiceInstaller_AfterInstall);
            this.MediatorServiceInstaller.BeforeRollback += new InstallEventHandler(MediatorServiceInstaller_BeforeRollback);
            
            // ProjectInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.MediatorServiceProcessInstaller, this.MediatorServiceInstaller});

        }
        #endregion

        /// <summary>
        /// Runs during install and shows a modal dialog, so install needs an interactive session.
        /// Cancelling keeps the values already in the registry.
        /// </summary>
        private void MediatorServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            MediatorRegistrySettings reg = new MediatorRegistrySettings();

            SettingsDlg dlg = new SettingsDlg();
            dlg.textBoxAddress.Text = reg.MediatorAddress;
            dlg.textBoxPort.Text = reg.MediatorPort.ToString();
            dlg.checkBoxDetectNAT.Checked = reg.DetectNAT;
            dlg.textBoxTraceFilename.Text = reg.TraceFilename;
            dlg.textBoxTraceLevel.Text = reg.TraceLevel.ToString();

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                reg.MediatorAddress = dlg.textBoxAddress.Text;
                // The dialog lets OK through only when the port and trace level are numbers.
                reg.MediatorPort = Convert.ToInt32(dlg.textBoxPort.Text);
                reg.DetectNAT = dlg.checkBoxDetectNAT.Checked;
                reg.TraceFilename = dlg.textBoxTraceFilename.Text;
                reg.TraceLevel = Convert.ToInt32(dlg.textBoxTraceLevel.Text);

                reg.Commit();
            }
            dlg.Dispose();

            try
            {
                LCSAgent.RegisterApp();
            }
            catch
            {
                // Do  not stop the install because of this.
                // The error is logged in the LCSAgent class
                // Ignore
            }
            
            // Set even when RegisterApp failed, so rollback will always try to unregister.
            e.SavedState.Add(RegisteredWithWMI, true);
        }

        private void MediatorServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // Stopping first so the running service releases its LCS connection before it is
            // unregistered. Stop does not wait for the service to finish stopping.
            ServiceController sc = new ServiceController(this.MediatorServiceInstaller.ServiceName);
            try
            {
                if (sc.Status != ServiceControllerStatus.Stopped &&
                    sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                }
            }
            catch
            {
                // Do  not stop the uninstall because of this
                // Ignore
            }
            sc.Dispose();

            try
            {
                LCSAgent.UnregisterApp();
            }
            catch
            {
                // Do  not stop the uninstall because of this.
                // The error is logged in the LCSAgent class
                // Ignore
            }
        }

        private void MediatorServiceInstaller_BeforeRollback(object sender, InstallEventArgs e)
        {
            if (e.SavedState.Contains(RegisteredWithWMI))
            {
                try
                {
                    LCSAgent.UnregisterApp();
                }
                catch
                {
                    // Do  not stop the uninstall because of this.
                    // The error is logged in the LCSAgent class
                    // Ignore
                }
            }
        }
    }
}
