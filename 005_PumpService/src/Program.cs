using System.ServiceProcess;

namespace PumpService
{
    static class Program
    {
        /// <summary>
        /// Khai bao 1 service de tu chay
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new PumpService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
