/*
 * Entry point: passes a single Watchdog to ServiceBase.Run, which hosts it under the service
 * control manager.
 */
using System.ServiceProcess;

namespace Watchdog
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[]
            {
                new Watchdog()
            };
            ServiceBase.Run(servicesToRun);
        }
    }
}
