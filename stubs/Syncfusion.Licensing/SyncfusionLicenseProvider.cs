// Stand-in for Syncfusion.Licensing (not served by any registry here): registering a key checks nothing and
// unlocks nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey) { }
    }
}
