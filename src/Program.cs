/*
 * Entry point that gives one Service1 instance to the Windows service control manager, which runs
 * it until stopped.
 */
using System.ServiceProcess;

namespace CreateAutomaticHostDump
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
