/*
 * Declares the contract for a bindable meter model. It gathers the meter's connection, identity,
 * version, flag and run-state properties together with the commands that can be sent to it. The
 * interface also takes in activation, property sets, async initialization, authentication,
 * disposal, IMeter and agency support through its base interfaces. Status can be polled through
 * the observable StartStatusUpdateRx and StartUnbundleUpdateRx streams, or fetched once with
 * RefreshStatus. Most meter commands come as a synchronous call returning JsonResponse paired with
 * an Async version. Only HttpStatusMessage and RequestSerialComms carry default bodies, so
 * implementers must supply every other member.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LorvaDex.Utilities;
    using Newtonsoft.Json.Linq;
    using ReactiveUI;
    using System.Reactive.Concurrency;

    public interface IMeterModel : IActivatableViewModel, IMeterProperties, IAsyncInitialization, IAuthentication, IDisposable, IMeter, IAgencySupport
    {
        #region Properties for Binding

        /// <summary>
        /// Connection and SavedConnection are separate settable slots of the same type, and
        /// LastConnectionType keeps a ConnectionType of its own; the interface does not tie these
        /// three together.
        /// </summary>
        ILDConnection Connection { get; set; }
        ILDConnection SavedConnection { get; set; }
        ConnectionType LastConnectionType { get; set; }
        string ModelName { get; set; }

        /// <summary>
        /// Three settable RunState values. GetMeterRunState and OnMeterRunFlagsChange further down
        /// each turn a uint flags word into a RunState.
        /// </summary>
        RunState MeterRunState { get; set; }
        RunState MeterRunStateChange1 { get; set; }
        RunState MeterRunStateChange2 { get; set; }
        bool IsActiveMeter { get; set; }
        /// <summary>
        /// The last HTTP status message the meter's connection received (025's MessageHttp); typed
        /// object because the message types live above this library. Null until a model sets it.
        /// </summary>
        object HttpStatusMessage => null;
        /// <summary>
        /// Asks the meter's serial link for a status exchange, stamped with the time of the request;
        /// its reply arrives in HttpStatusMessage. Models without a serial link do nothing.
        /// </summary>
        void RequestSerialComms(DateTime requestedAt, object payload) { }

        /// <summary>
        /// HasFiles is read-only while FileCount is settable; any link between them belongs to the
        /// implementation.
        /// </summary>
        bool HasFiles { get; }
        int FileCount { get; set; }

        string FirmwareVersion { get; set; }
        string HardwareVersion { get; set; }
        string BleFwVersion { get; set; }
        float RSSI { get; set; }
        float BatteryPercent { get; set; }

        /// <summary>
        /// These are raw 32-bit flag words. OnMeterRunFlagsChange, OnOptionFlagsChanged and
        /// ClearErrorFlags all take a uint of the same width.
        /// </summary>
        uint MeterRunFlags { get; set; }
        uint MeterErrorFlags { get; set; }
        uint MeterLxTFlags { get; set; }
        uint MeterStatusFlags { get; set; }
        uint OptionFlags { get; set; }

        /// <summary>
        /// Each model-identity flag is its own settable bool, so nothing in this contract keeps
        /// them mutually exclusive.
        /// </summary>
        bool Is831 { get; set; }
        bool Is831A { get; set; }
        bool Is831C { get; set; }
        bool IsLxT { get; set; }
        bool IsLxTse { get; set; }
        bool IsSlm { get; set; }
        bool IsHvm { get; set; }
        bool IsHvm100 { get; set; }
        bool IsHvm200 { get; set; }
        bool IsIntEt { get; set; }

        bool IsSpartan { get; set; }
        bool IsSpartanX21 { get; set; }

        bool IsDataReset { get; set; }
        bool IsDataStored { get; set; }
        bool IsDataUnsaved { get; set; }
        bool IsDataWaiting { get; set; }

        bool SuspendStatus { get; set; }
        bool IsLiveDataLoopRunning { get; set; }

        /// <summary>
        /// StatusJson and PanelInfoJson hold whole JObjects. PcTime is get-only. StatusUpdateFunc
        /// is a plain string, the same type as the updateFunc argument of the status-stream
        /// overloads.
        /// </summary>
        JObject StatusJson { get; set; }
        JObject PanelInfoJson { get; set; }
        DateTime PcTime { get; }
        string StatusUpdateFunc { get; set; }

        bool IsBleConnection { get; }
        bool IsOnline { get; set; }

        bool IsActive { get; set; }
        bool IsViewOpen { get; set; }
        bool InterfaceOpen { get; set; }

        string Preamp { get; set; }
        bool MeterIsStreamingAudio { get; set; }

        bool StreamingAudio { get; set; }
        /// <summary>
        /// The lowercase name is part of the contract, and binding code must use it as spelled.
        /// </summary>
        RefreshSettingsFlags flagRefreshSettings { get; set; }

        bool ShowDebug { get; set; }
        string ClassAndKey { get; set; }

        /// <summary>
        /// Subscribers receive a ConnectionChangedInfo value for each connection change the
        /// implementation publishes.
        /// </summary>
        IObservable<ConnectionChangedInfo> ConnectionChanged { get; }

        ICommAdapter CommAdapter { get; set; }
        bool CanConnect { get; set; }
        /// <summary>The meter's clock as the raw string its status carries.</summary>
        string DateTime { get; set; }
        /// <summary>
        /// The property is named SetFirmware, but its type is AgencyType.
        /// </summary>
        AgencyType SetFirmware { get; set; }
        #endregion

        /// <summary>
        /// Callers can await the version as a Task&lt;string&gt;, separately from the settable
        /// FirmwareVersion string.
        /// </summary>
        Task<string> FirmwareVersionTask { get; }
        /// <summary>
        /// This is a nullable event, so raisers must allow for having no subscribers.
        /// </summary>
        event EventHandler<ProgressEventArgs>? UpdateProgress;

        #region Status

        /// <summary>
        /// The overloads add, in order, an update-function string, an int interval, an ICommAdapter
        /// and an IScheduler. The implementation decides what an omitted argument means.
        /// </summary>
        IObservable<JsonResponse> StartStatusUpdateRx();
        IObservable<JsonResponse> StartStatusUpdateRx(int interval);
        IObservable<JsonResponse> StartStatusUpdateRx(int interval, IScheduler scheduler);
        IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc);
        IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval);
        IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, IScheduler scheduler);
        IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, ICommAdapter adapter);
        IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, ICommAdapter adapter, IScheduler scheduler);
        /// <summary>
        /// These streams yield RawResponse rather than JsonResponse. The overload at 119 takes a
        /// TimeSpan period where the others take an int interval.
        /// </summary>
        IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc);
        IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, int interval);
        IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, IScheduler scheduler);
        IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, int interval, IScheduler scheduler);
        IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, TimeSpan period, IScheduler scheduler);

        /// <summary>
        /// RefreshStatus is a one-shot counterpart to the streams. Its overloads add a function
        /// string, a StatusInfo, a CancellationToken and finally an ICommAdapter.
        /// </summary>
        Task<JsonResponse> RefreshStatus(StatusInfo type);
        Task<JsonResponse> RefreshStatus(StatusInfo type, CancellationToken token);
        Task<JsonResponse> RefreshStatus(string func);
        Task<JsonResponse> RefreshStatus(string func, StatusInfo type);
        Task<JsonResponse> RefreshStatus(string func, StatusInfo type, CancellationToken token);
        Task<JsonResponse> RefreshStatus(string func, StatusInfo type, CancellationToken token, ICommAdapter adapter);

        /// <summary>
        /// ParseJson takes a whole JObject, while ExtractJsonProperty takes a single key/value pair
        /// whose value may be null.
        /// </summary>
        Task ParseJson(JObject json);
        Task ExtractJsonProperty(KeyValuePair<string, JToken?> pair);
        #endregion

        #region Properties
        /// <summary>
        /// GetAllProperties returns no data, whereas GetProperties hands back the JObject for a
        /// single PropSetType.
        /// </summary>
        Task GetAllProperties();

        Task<JObject> GetProperties(PropSetType propSet);
        #endregion

        #region Meter Control
        Task<RunState> GetMeterRunState(uint flags);
        Task<RunState> OnMeterRunFlagsChange(uint flags);
        Task OnMeterRunStateChange(RunState runState);
        Task OnOptionFlagsChanged(uint flags);
        /// <summary>
        /// Takes an int option together with the current RunState and returns the meter's reply as
        /// a JObject.
        /// </summary>
        Task<JObject> ChangeMeterState(int option, RunState curState);

        JsonResponse Run();
        Task<JsonResponse> RunAsync();

        JsonResponse Pause();
        Task<JsonResponse> PauseAsync();

        JsonResponse Stop();
        Task<JsonResponse> StopAsync();

        JsonResponse Store();
        Task<JsonResponse> StoreAsync();

        /// <summary>
        /// This overload is the only control command that takes an argument, here a target file
        /// name.
        /// </summary>
        JsonResponse Store(string fileName);
        Task<JsonResponse> StoreAsync(string fileName);

        JsonResponse Reset();
        Task<JsonResponse> ResetAsync();

        JsonResponse Restore();
        Task<JsonResponse> RestoreAsync();

        JsonResponse Format();
        Task<JsonResponse> FormatAsync();

        JsonResponse FormatRestore();
        Task<JsonResponse> FormatRestoreAsync();

        JsonResponse Reboot();
        Task<JsonResponse> RebootAsync();
        #endregion

        #region File Transfer

        Task<JArray> GetDataFileList();

        /// <summary>
        /// StartUpload describes the whole transfer, with its total size as a long and a uint CRC.
        /// The upload type is given as a string.
        /// </summary>
        JsonResponse StartUpload(string filename, string utype, long totalSize, int flags, uint crc);
        Task<JsonResponse> StartUploadAsync(string filename, string utype, long totalSize, int flags, uint crc);

        /// <summary>
        /// The synchronous form names its buffer date and the async form names it data. Only the
        /// async form accepts a CancellationToken.
        /// </summary>
        JsonResponse UploadBinaryData(byte[] date, int length, int sequence, string resend);
        Task<JsonResponse> UploadBinaryDataAsync(byte[] data, int length, int sequence, string resend, CancellationToken token);

        JsonResponse EndUpload(string cause);
        Task<JsonResponse> EndUploadAsync(string cause);

        JsonResponse GetUploadStatus(string utype);
        Task<JsonResponse> GetUploadStatusAsync(string utype);

        /// <summary>
        /// StartUpdate, GetUpdateStatus and FinishUpdate each come as a sync and async pair. Only
        /// the first two take the utype string.
        /// </summary>
        JsonResponse StartUpdate(string utype);
        Task<JsonResponse> StartUpdateAsync(string utype);

        JsonResponse GetUpdateStatus(string utype);
        Task<JsonResponse> GetUpdateStatusAsync(string utype);

        JsonResponse FinishUpdate();
        Task<JsonResponse> FinishUpdateAsync();

        JsonResponse ClearErrorFlags(uint mask);
        Task<JsonResponse> ClearErrorFlagsAsync(uint mask);

        /// <summary>
        /// Async only; it reports its result as a string rather than a JsonResponse.
        /// </summary>
        Task<string> CheckUpdateStatusFlagsAsync();
        #endregion

        #region Connection Mgnt
        Task<JsonResponse> DisconnectAsync();
        Task<JsonResponse> DisconnectAllAsync();

        #endregion

        #region Complex commands

        /// <summary>
        /// The dest stream is nullable, and the result comes back as a JObject.
        /// </summary>
        Task<JObject> StartFileDownload(string filename, string type, int storage, Stream? dest, DownloadCause cause);
        Task<JObject> DeleteFile(string filename, string type, int storage);

        /// <summary>
        /// DeleteFiles takes a list of FileNode items and returns a JObject, while DeleteAllFiles
        /// returns a JsonResponse.
        /// </summary>
        Task<JObject> DeleteFiles(List<FileNode> toDelete);
        Task<JsonResponse> DeleteAllFiles();

        Task<JObject> GetTHGraphData(string filename, int offset, int metric);

        void KillAudioStream(AudioStreamKillCause cause);
        event EventHandler<AudioStreamKillCause>? AudioStreamEnded;

        /// <summary>
        /// Each call returns an LDError next to the history struct, so a caller gets both from one
        /// await.
        /// </summary>
        Task<(LDError, CalHistory2_t)> ReadCalHistories();
        Task<(LDError, Legacy.CalCheckHistory_t)> ReadCalCheckHistories();

        /// <summary>
        /// This call is synchronous, taking a command string and a post-data string and returning a
        /// string.
        /// </summary>
        string GetBase64String(string command, string postData);
        #endregion

        #region Downloads

        Task EndDownload(int downloadSessionId);
        /// <summary>
        /// The caller supplies the index, the size as a uint and the output stream. Progress is
        /// reported through the DownloadStatusUpdate delegate.
        /// </summary>
        Task StreamDownload(int fileIndex, uint fileSize, Stream outStream, DownloadStatusUpdate updateProgressBar);


        #endregion

        #region SDK methods

        /// <summary>
        /// Only CallSdk has a synchronous form. The async overloads add an argument dictionary and
        /// then a CancellationToken.
        /// </summary>
        JsonResponse CallSdk(string function);
        Task<JsonResponse> CallSdkAsync(string function);
        Task<JsonResponse> CallSdkAsync(string function, Dictionary<string, object> args);
        Task<JsonResponse> CallSdkAsync(string function, Dictionary<string, object> args, CancellationToken token);

        /// <summary>
        /// These overloads add, in turn, a key string, a byte[] body and a CancellationToken.
        /// </summary>
        Task<JsonResponse> SendCommandAsync(string command);
        Task<JsonResponse> SendCommandAsync(string command, CancellationToken token);
        Task<JsonResponse> SendCommandAsync(string command, string key);
        Task<JsonResponse> SendCommandAsync(string command, string key, CancellationToken token);
        Task<JsonResponse> SendCommandAsync(string command, string key, byte[] body);
        Task<JsonResponse> SendCommandAsync(string command, string key, byte[] body, CancellationToken token);

        #endregion

        bool ShouldShowInSetupManager();
    }

    /// <summary>
    /// Holds the system, measurement and report property sets as settable JObjects. IMeterModel
    /// inherits these three.
    /// </summary>
    public interface IMeterProperties
    {
        public JObject SystemPropsJson { get; set; }

        public JObject MeasPropsJson { get; set; }

        public JObject RptPropsJson { get; set; }

    }
}
