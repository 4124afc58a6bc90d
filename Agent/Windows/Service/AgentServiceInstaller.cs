/*
 * Installer found through RunInstaller. It registers the service under the ServiceName constant as
 * both its display name and its service name. The service runs under a user account with no preset
 * credentials, so installation asks for them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Agent.Windows.Service
{
    [RunInstaller(true)]
    public class AgentServiceInstaller : Installer
    {
        private ServiceInstaller _serviceInstaller1;
        private ServiceProcessInstaller _serviceProcessInstaller1;

        public const string ServiceName = "Caltetix Agent Service [test install]";
        public AgentServiceInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this._serviceProcessInstaller1 = new ServiceProcessInstaller();
            this._serviceInstaller1 = new ServiceInstaller();

            this._serviceProcessInstaller1.Account = ServiceAccount.User;
            this._serviceProcessInstaller1.Password = null;
            this._serviceProcessInstaller1.Username = null;
            this._serviceInstaller1.DisplayName = ServiceName;
            this._serviceInstaller1.ServiceName = ServiceName;
            Installers.AddRange(new Installer[] {
            this._serviceProcessInstaller1,
            this._serviceInstaller1});
        }

    }
}
