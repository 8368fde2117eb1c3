/*
 * Device file states numbered 0 to 4, with Offline first.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum FileState
    {
        Offline,
        NoFiles,
        HasFiles,
        Downloading,
        AutoDownloadEnabled,
    }
}
