/*
 * Download progress states with explicit numbers 0 to 6.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DownloadState
    {
        Starting=0,
        Restarting=1,
        Downloading=2,
        Done=3,
        Fail=4,
        Cancelled=5,
        Waiting=6
    }
    /// <summary>
    /// A callback taking the state, the bytes so far and the error, and returning a bool.
    /// </summary>
    public delegate bool DownloadStatusUpdate(DownloadState state, int bytesDownloaded, LDError error);
}
