// Stand-in for Syncfusion.Licensing, which no registry here serves: RegisterLicense checks nothing and unlocks nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
