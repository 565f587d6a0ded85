using System.ServiceProcess;

namespace MGS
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
                new MGSService()
            };
            // Run blocks until the service control manager stops every service in the array, so
            // Main only returns after shutdown.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
