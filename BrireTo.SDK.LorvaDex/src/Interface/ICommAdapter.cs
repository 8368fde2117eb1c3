using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;
using System.Reactive;
using System.Reactive.Concurrency;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Talks to one meter; Model selects which.
/// </summary>
public interface ICommAdapter : IActivatableReactiveObject
{
    IMeterModel Model { get; set; }

    Task<JsonResponse> RefreshStatus(string func, StatusInfo type, CancellationToken token);

    /// <summary>
    /// Returns a stream of status replies every interval on the given scheduler.
    /// </summary>
    IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, IScheduler scheduler);

    /// <summary>
    /// Returns a stream of panel replies every interval on the given scheduler.
    /// </summary>
    IObservable<JsonResponse> StartPanelUpdateRx(int interval, IScheduler scheduler);

    /// 1. Sends a command via HTTP(S) to a G5, de-serializes the response message from JSON to data of type T.
    /// 2. Returns the data or null if the message could not be sent or an error occurred while parsing one.
    Task<(bool, T)> SendSpartanCommand<T>(string command, bool doPost = false);

    /// <summary>
    /// Sends a command via HTTP(S) to a G5.
    /// </summary>
    Task<JsonResponse> SendSpartanCommand(string command, bool doPost = false);

    /// <summary>
    /// Sends a command via HTTP(S) to a G5.
    /// </summary>
    Task<RawResponse> SendSpartanRawCommand(string command, bool doPost = false);
    /// <summary>
    /// Use this size for the blockSize given to GetDataBlock when downloading a file in pieces.
    /// </summary>
    int GetDownloadBlockSize();
    /// <summary>
    /// Reads blockSize bytes of filename starting at offset.
    /// </summary>
    Task<byte[]> GetDataBlock(string filename, int offset, int blockSize);
    Task<JObject> SetSettingsToMeter(JObject newSettings);
    Task<JObject> GetSettingsFromMeter();
    Task GetAllProperties();
    Task<string> GetNotes();
}
