using System.ServiceProcess;

namespace CyvoNex
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new CyvoNex() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
