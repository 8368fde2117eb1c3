/*
 * Monitors meter connections. Callers add hosts to monitoring, query over UDP, and refresh
 * connections and file lists. They then act on items by int id to include, exclude, move, hide,
 * rename, forget or set auto-download. Results arrive through events for connection changes,
 * duplicates, resolved and discovered meters, and disconnection. Pause and Listening are settable
 * switches, and the service is IDisposable, so its owner must dispose it.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IConnectionService : IDisposable
{
    event EventHandler<ConnectionAggregationEventArgs> ConnectionChange;

    event EventHandler<DuplicateResolutionEventArgs> DuplicateFound;

    event EventHandler<KnownMeterEntry> Resolved;

    event EventHandler<KnownMeterEntry> Discovered;

    event EventHandler Disconnected;

    bool Pause { get; set; }
    bool Listening { get; set; }

    /// <summary>
    /// Only host is required: port defaults to 80, secure to null, parentId to 0, fixedSite to
    /// false and nickname to an empty string.
    /// </summary>
    Task<int> AddToMonitoring(string host, ushort port = 80,
        bool? secure = null, int parentId = 0, bool fixedSite = false, string nickname = "");

    Task QueryUdp();

    Task RefreshConnections();
    Task RefreshFileList(string key);
    Task Include(int id);
    Task Include(IEnumerable<int> ids);
    Task Exclude(int id);
    Task Exclude(IEnumerable<int> ids);
    void SerializeKnownMeters();
    IEnumerable<ILDConnection> GetActiveConnections();
    Task ChangeTcpSettings(int id, string host, ushort port, bool? secure, bool fixedSite = false);
    Task MoveItem(int id, int projectId, int targetId);
    Task UpdateItemsList(int oldIndex, int newIndex);
    Task Forget(int id);
    Task Hide(int id);
    Task Unhide(int id);
    Task SetNickname(int id, string nickname);
    Task G4Restarting();

    Task SetAutoDownload(int id, DownloadEvent autoDownload, bool autoDelete);

    /// <summary>
    /// Verifying user name as a string
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<bool> VerifyUserString(int id);

    /// <summary>
    /// Reraises usb detection even after a HID response has previously been validated
    /// </summary>
    /// <returns></returns>
    Task ResetUsbDetection();
}
