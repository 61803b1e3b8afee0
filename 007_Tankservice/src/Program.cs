using System.ServiceProcess;

namespace Tankservice
{
	/// <summary>
	/// Summary description for Program.
	/// </summary>
    static class Program
    {
        /// <summary>
        /// Khai bao 1 service de tu chay
        /// </summary>
        static void Main()
        {
			ServiceBase[] ServicesToRun;

			// Only this one service is hosted. ServiceBase.Run blocks until the service control
			// manager stops it, so nothing after it runs while the service is alive.
			ServicesToRun = new ServiceBase[] { new Service1() };
			ServiceBase.Run(ServicesToRun);          
        }
    }
}
