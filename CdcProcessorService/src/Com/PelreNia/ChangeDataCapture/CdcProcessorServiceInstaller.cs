using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace Com.PelreNia.ChangeDataCapture
{
    /// <summary>
    /// RunInstaller(true) lets InstallUtil find this class by reflection and run it; without the
    /// attribute, installing the assembly registers no service.
    /// </summary>
    [RunInstaller(true)]
    public class CdcProcessorServiceInstaller : Installer
    {
        private const string SERVICE_FRIENDLY_NAME = "Change Data Capture Agent";
        private const string SERVICE_DESCRIPTION = "Performs processing of the captured changed data of monitored system.";
        
        private ServiceProcessInstaller serviceProcInst;    //Service Process Installer
        private ServiceInstaller serviceInst;               //Service Installer

        public CdcProcessorServiceInstaller()
        {
            // Service name, display name and description are fixed here.
            serviceProcInst = new ServiceProcessInstaller();
            serviceInst = new ServiceInstaller();

            //Service will run under local service account 
            serviceProcInst.Account = ServiceAccount.LocalService;

            //The service will be started manually as and when required 
            serviceInst.StartType = System.ServiceProcess.ServiceStartMode.Manual;

            //Give a name for your service 
            serviceInst.ServiceName = "CdcProcessorAgent";
            serviceInst.DisplayName = CdcProcessorServiceInstaller.SERVICE_FRIENDLY_NAME;
            serviceInst.Description = CdcProcessorServiceInstaller.SERVICE_DESCRIPTION;

            // Both installers must be added: the process installer sets the account the service
            // runs under, and the service installer registers the service itself.
            base.Installers.Add(serviceProcInst);   //Add Service Process Installer to the Installer Collection
            base.Installers.Add(serviceInst);       //Add Service Installer to the Installer Collection
        }
    }
}
