using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Galvetro.Mediator.Tests
{
    /// <summary>
    /// The installer run by the install tool stand-in, with the settings dialog answered from
    /// another thread, as a user would (needs a display).
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the settings as they
        /// were before the test; Dispose commits them back.
        /// </summary>
        readonly MediatorRegistrySettings saved = new MediatorRegistrySettings();
        readonly string apps = Path.GetTempFileName();

        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("SIPSERVER_APPS", apps);
            MediatorRegistrySettings reg = new MediatorRegistrySettings();
            reg.MediatorAddress = "127.0.0.1";
            reg.MediatorPort = 5059;
            reg.Commit();
        }

        [Fact]
        public void Install_saves_the_settings_and_registers_and_uninstall_unregisters()
        {
            string shown = null;
            Assert.Equal(0, Install(dlg =>
            {
                shown = dlg.textBoxAddress.Text + ":" + dlg.textBoxPort.Text;
                dlg.textBoxAddress.Text = "localhost";
                dlg.textBoxPort.Text = "6000";
                dlg.checkBoxDetectNAT.Checked = false;
                dlg.AcceptButton.PerformClick();
            }));

            Assert.Equal("127.0.0.1:5059", shown);
            MediatorRegistrySettings reg = new MediatorRegistrySettings();
            Assert.Equal("localhost:6000:False", reg.MediatorAddress + ":" + reg.MediatorPort + ":" + reg.DetectNAT);
            // Install adds a tab-separated entry to the file named by SIPSERVER_APPS; uninstall,
            // which is Run with true, leaves that file empty.
            Assert.Contains("\thttp://www.sipmediator.example/LanneRen\t", File.ReadAllText(apps));

            Assert.Equal(0, InstallUtil.Program.Run(typeof(ProjectInstaller).Assembly, true));
            Assert.Equal("", File.ReadAllText(apps));
        }

        [Fact]
        public void Cancel_keeps_the_settings()
        {
            Assert.Equal(0, Install(dlg =>
            {
                dlg.textBoxPort.Text = "6000";
                dlg.CancelButton.PerformClick();
            }));

            // The typed port is dropped, so the registry still holds 5059 from the constructor.
            Assert.Equal(5059, new MediatorRegistrySettings().MediatorPort);
        }

        [Fact]
        public void Port_that_is_no_number_keeps_the_dialog_open()
        {
            Assert.Equal(0, Install(dlg =>
            {
                dlg.textBoxPort.Text = "port";
                // Runs once the message box is up: closes it and enters a number.
                dlg.BeginInvoke((Action)(() =>
                {
                    Application.OpenForms.Cast<Form>().Single(f => f != dlg).Close();
                    dlg.textBoxPort.Text = "6000";
                    dlg.AcceptButton.PerformClick();
                }));
                // With "port" in the box this click brings up a message box; its modal loop runs
                // the delegate queued above, which closes the box and accepts 6000.
                dlg.AcceptButton.PerformClick();
            }));

            Assert.Equal(6000, new MediatorRegistrySettings().MediatorPort);
        }

        public void Dispose()
        {
            saved.Commit();
            File.Delete(apps);
        }

        static int Install(Action<SettingsDlg> answer)
        {
            new Thread(() =>
            {
                SettingsDlg dlg = null;
                // Polls every 100 ms with no time limit; as a background thread it does not keep
                // the process alive if the dialog never appears.
                while (dlg == null || !dlg.Visible)
                {
                    Thread.Sleep(100);
                    dlg = Application.OpenForms.OfType<SettingsDlg>().FirstOrDefault();
                }
                dlg.Invoke((Action)(() => answer(dlg)));
            }) { IsBackground = true }.Start();
            return InstallUtil.Program.Run(typeof(ProjectInstaller).Assembly, false);
        }
    }
}
