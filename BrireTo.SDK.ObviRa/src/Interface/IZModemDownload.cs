/*
 * Contract for a ZModem download: start it into a temporary directory, poll progress against the
 * expected size, or cancel it.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.ObviRa.Interface
{
    public interface IZModemDownload
    {
        IQueryResponse StartZModemDownload(string tempDir, string fileName, int index, uint fileSize);
        IQueryResponse GetZModemProgress(uint fileSize, out bool finished, out int bytesDownloaded);
        IQueryResponse CancelZModem();
    }
}
