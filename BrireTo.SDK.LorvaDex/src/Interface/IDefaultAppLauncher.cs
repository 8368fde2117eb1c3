/*
 * One call that takes a file name and launches an app for it.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IDefaultAppLauncher
{
    void LaunchAppForFile(string fileName);
}
