/*
 * Hosts one LDConnectionService in the Windows service runner, built on the shared default
 * SimpleIoc container, which the service also reads from directly.
 */
namespace LDConnectionService
{
    using System.ServiceProcess;
    using GalaSoft.MvvmLight.Ioc;

    static class Program
    {
        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LDConnectionService(SimpleIoc.Default)
            };

            ServiceBase.Run(ServicesToRun);
        }
    }
}
