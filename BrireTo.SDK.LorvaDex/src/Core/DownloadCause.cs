/*
 * The reason a download ran, with Unknown fixed at 0 as the default.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DownloadCause
    {
        Unknown = 0,
        Manual,
        Automatic,
        CachedFileListDownload
    }
}
