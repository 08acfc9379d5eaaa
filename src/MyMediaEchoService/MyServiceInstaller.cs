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
        ServiceInstaller serviceInstaller1;
        ServiceProcessInstaller processInstaller;

        public MyServiceInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            // Service will run under system account
            processInstaller.Account = ServiceAccount.LocalSystem;

            // Service will be started automatically
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // Delayed start lets the service come up after the other automatic services.
            serviceInstaller1.DelayedAutoStart = true;

            // ServiceName must equal those on ServiceBase derived classes.
            serviceInstaller1.ServiceName = "MyMediaForAlexa";
            serviceInstaller1.Description = "Provides support for running iTunes as a service, automatically adding content to iTunes and updating metadata.";

            // Add installers to collection. Order is not important.
            Installers.Add(serviceInstaller1);
            Installers.Add(processInstaller);
        }
    }
}
