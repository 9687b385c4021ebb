using System.ServiceProcess;

namespace AppScanAdapterService
{
    static class Program
    {
        /// <summary>
        /// Main launching thread for the AppScan Adapter Service
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new AdapterService() 
			};
            // Blocks until the service control manager stops every listed service; the app must be
            // installed and started as a Windows service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
