/*
 * Installer picked up by installation tools because of RunInstaller(true); once installation
 * finishes, it starts the Windows service so it runs without a manual start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ExchangeConnector
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        private void ExchangeConnectorInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Start throws InvalidOperationException if no installed service has this name.
            ServiceController sc = new ServiceController("RALTAVIO Exchange Connector");
            sc.Start();
        }
    }
}
