using System.ServiceProcess;

namespace GarraNor.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new GarraNorService() 
			};
            // Blocks while the service control manager runs GarraNorService.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
