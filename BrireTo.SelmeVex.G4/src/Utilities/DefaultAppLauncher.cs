using System.Diagnostics;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Opens a file in the program Windows associates with its type.
    /// </summary>
    public class DefaultAppLauncher : IDefaultAppLauncher
    {
        public void LaunchAppForFile(string fileName)
        {
            using var _ = Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }
    }
}
