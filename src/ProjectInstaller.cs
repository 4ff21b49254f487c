/*
 * Registers a Windows service when the assembly is run through an installer tool that honors
 * RunInstaller(true): the process installer runs it under the LocalService account, and the
 * service installer sets its name, description and automatic start.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace CyvoNex
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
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
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "Service to help communication to Contoso LaserJet printers";
            serviceInstaller1.DisplayName = "Contoso LaserJet Service";
            serviceInstaller1.ServiceName = "Contoso LaserJet Service";
            serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1});
        }
    }
}
