// Stand-in for the service installer classes of .NET Framework's System.ServiceProcess.dll, which
// .NET 10's System.ServiceProcess.ServiceController package lacks (they rest on
// System.Configuration.Install). They hold their settings and register no service.
using System.Configuration.Install;

namespace System.ServiceProcess
{
    public enum ServiceAccount
    {
        LocalService = 0,
        NetworkService = 1,
        LocalSystem = 2,
        User = 3,
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; } = ServiceAccount.User;
        public string Password { get; set; }
        public string Username { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
    }
}
