namespace PelnoTix
{
    using System.ServiceProcess;
    using GalaSoft.MvvmLight.Ioc;

    /// <summary>
    /// Runs the automation service under the service control manager, as LDConnectionService's
    /// Program does for its service.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new PelnoTix(SimpleIoc.Default));
        }
    }
}
