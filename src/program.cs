using System.ServiceProcess;

namespace Brilara.Gravity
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
				new mainService() 
			};
            // Blocks until the service stops. This only works when started by the service control
            // manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
