using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using WelveMex.ClickerAce.Library.Services;

namespace WelveMex.ClickerAce.Service
{
    /// <summary>
    /// /I installs the service and its plans, /U uninstalls them (both started elevated by the program);
    /// without arguments the service control manager runs the service.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Contains("/I", StringComparer.OrdinalIgnoreCase))
                return ServiceInstallerManager.Instance.InstallServiceAsync().Result ? 0 : 1;
            if (args.Contains("/U", StringComparer.OrdinalIgnoreCase))
                return ServiceInstallerManager.Instance.UninstallServiceAsync().Result ? 0 : 1;

            ServiceBase.Run(new ClickerAceService());
            return 0;
        }
    }

    /// <summary>
    /// Plays the registered plans while the service runs.
    /// </summary>
    internal class ClickerAceService : ServiceBase
    {
        public ClickerAceService()
        {
            ServiceName = ServiceProgramManager.ServiceName;
        }

        protected override void OnStart(string[] args) => ServiceProgramManager.Instance.Start();

        protected override void OnStop() => ServiceProgramManager.Instance.Stop();
    }

    [RunInstaller(true)]
    public class ClickerAceServiceInstaller : Installer
    {
        public ClickerAceServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = ServiceProgramManager.ServiceName,
                DisplayName = ServiceProgramManager.ServiceName,
                StartType = ServiceStartMode.Automatic,
            });
        }
    }
}
