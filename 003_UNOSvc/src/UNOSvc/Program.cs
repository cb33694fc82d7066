using System;
using System.ServiceProcess;

namespace UNOSvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new UnoSvc()
            };
            // Blocks until the service stops; only works when the service control manager starts
            // the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
