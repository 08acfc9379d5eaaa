using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace elnoTo
{
    /// <summary>
    /// Picked up by InstallUtil through RunInstaller(true); registers the service and the account
    /// it runs under.
    /// </summary>
    [RunInstaller(true)]
    public class MyServiceInstaller : Installer
    {
        ServiceInstaller serviceInstaller;
        ServiceProcessInstaller processInstaller;

        public MyServiceInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            // Service will run under system account
            processInstaller.Account = ServiceAccount.LocalSystem;

            // Service will be started automatically
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // Delayed start lets the service come up after the other automatic services.
            serviceInstaller.DelayedAutoStart = true;

            // ServiceName must equal those on ServiceBase derived classes.
            serviceInstaller.ServiceName = "MyMediaForAlexa";
            serviceInstaller.Description = "Provides support for running iTunes as a service, automatically adding content to iTunes and updating metadata.";

            // Add installers to collection. Order is not important.
            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }
    }
}
