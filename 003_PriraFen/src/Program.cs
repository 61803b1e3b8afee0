/*
 * Starts the process as a Windows service, handing one AgasGatewayXpService instance to
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace PriraFen
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new AgasGatewayXpService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
