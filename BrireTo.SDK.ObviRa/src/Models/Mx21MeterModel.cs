/*
 * Models one meter type on top of a shared base model: it turns indicator and error flag words
 * into bindable properties, serves data queries by sending command strings to the meter, and runs
 * firmware and file updates. Callers get an instance through FactoryCreateAsync, which awaits the
 * async initialization started in the constructor. That initialization registers OnActivated,
 * which watches the two indicator flag properties and evaluates each new value in order. JSON
 * property extraction feeds those flag properties, and Dispose releases the communication adapter
 * and subscriptions once.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;

using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
namespace BrireTo.SDK.ObviRa.Models;

public class Mx21MeterModel : SpartanMeterModelBase, IMx21MeterModel
{
    #region Private members

    /// <summary>
    /// Holds the task started by the constructor; Initialization returns it, so it is non-null once
    /// construction finishes.
    /// </summary>
    private Task? _initialization;
    /// <summary>
    /// Backing field for IsDisposed; Dispose checks it so a second call does no cleanup.
    /// </summary>
    private bool   _isDisposed;
    private uint   _indicatorFlags;
    private uint   _indicator2Flags;
    private bool   _fileSystemBusy;

    private CompositeDisposable? _disposables;
    private int                  _activatedCount;

    #endregion

    #region Construction

    /// <summary>
    /// Preferred way to build the model: the returned task completes only after base and local
    /// initialization have finished, so callers never see a half-initialized instance.
    /// </summary>
    public static Task<IMx21MeterModel> FactoryCreateAsync(
        ILDConnection conn,
        ICommonUtilities commonUtilities,
        ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper
    )
    {
        var instance = new Mx21MeterModel(
                conn,
                commonUtilities,
                spartanConnectedDeviceHelper
            );

        return instance.FactoryInitializeAsync();
    }

    private async Task<IMx21MeterModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    #endregion

    #region Properties

    public override Task Initialization => _initialization!;

    #endregion

    #region Async Initialize

    /// <summary>
    /// Base initialization is awaited first so that the activation hook is registered on a fully
    /// built base object.
    /// </summary>
    private async Task InitializeAsync()
    {
        await base.Initialization;

        StatusUpdateFunc = "";

        this.WhenActivated(d => OnActivated(d));
    }

    public Mx21MeterModel(
        ILDConnection conn,
        ICommonUtilities commonUtilities,
        ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper
    ) : base(conn, commonUtilities.LogProvider, commonUtilities.PlatformUtilities, spartanConnectedDeviceHelper, commonUtilities.Options)
    {
        _disposables   = new CompositeDisposable();
        // Starting InitializeAsync here, after _disposables exists, lets the factory await the
        // same task through Initialization.
        _initialization = InitializeAsync();
    }

    /// <summary>
    /// Runs on each activation with a scope that disposes the subscriptions on deactivation.
    /// WhenAnyValue emits the current value at once and then each change. Concat runs one
    /// evaluation at a time in arrival order, so a slow evaluation cannot overlap the next.
    /// </summary>
    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            // Main register for all IndicatorFlags changes.
            // All other register operations should use Public Property IndicatorFlags
            this.WhenAnyValue(x => x.IndicatorFlags)
                .Do(z =>
                    {
                    })
                .Select(y => Observable.FromAsync(async () =>
                   {
                       await EvaluateIndicatorFlags(y).ConfigureAwait(false);
                   })
               ).Concat()
               .Subscribe()
               .DisposeWith(d);

            // Main register for all Indicator2Flags changes.
            // All other register operations should use Public Property Indicator2Flags
            this.WhenAnyValue(x => x.Indicator2Flags)
                .Do(z =>
                    {
                    })
                .Select(y => Observable.FromAsync(async () =>
                    {
                        await EvaluateIndicator2Flags(y).ConfigureAwait(false);
                    })
                ).Concat()
                .Subscribe()
                .DisposeWith(d);

            Disposable
                .Create(() =>
                    {
                    }
                )
                .DisposeWith(d);
        }
        catch (Exception ex)
        {
            // Any failure while wiring subscriptions is swallowed, and activation still completes.
            ex.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }

    #endregion

    #region Common Properties

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    /// <summary>
    /// Read-only view of the base MeterErrorFlags value.
    /// </summary>
    public uint ErrorFlags => MeterErrorFlags;

    public uint IndicatorFlags
    {
        get => _indicatorFlags;
        set => this.RaiseAndSetIfChanged(ref _indicatorFlags, value);
    }

    public uint Indicator2Flags
    {
        get => _indicator2Flags;
        set => this.RaiseAndSetIfChanged(ref _indicator2Flags, value);
    }

    public bool FileSystemBusy
    {
        get => _fileSystemBusy;
        set => this.RaiseAndSetIfChanged(ref _fileSystemBusy, value);
    }

    /// <summary>
    /// Keys are compared in lower case, so "Indicators" and "INDICATORS" both set IndicatorFlags.
    /// Setting the flag properties triggers the evaluation chain from OnActivated. Undefined tokens
    /// are ignored, keys other than the two indicator keys go to the base handler, and conversion
    /// errors are swallowed.
    /// </summary>
    public override async Task ExtractJsonProperty(KeyValuePair<string, JToken?> pair)
    {
        try
        {
            if (JTokenType.Undefined != pair.Value?.Type)
            {
                switch (pair.Key.ToLower())
                {
                    case "indicators":
                        IndicatorFlags = (uint)pair.Value!;
                        return;
                    case "indicators2":
                        Indicator2Flags = (uint)pair.Value!;
                        return;
                }

                await base.ExtractJsonProperty(pair);
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
    }

    #endregion

    #region Public IMeterModel Methods

    /// <summary>
    /// Both argument checks throw before the progress handler is attached. Every exit path passes
    /// through finally, which detaches the handler and clears the DFU device expectation. An update
    /// type other than the two handled ones leaves result null, so an empty JsonResponse is
    /// returned.
    /// </summary>
    public override async Task<JsonResponse> UpdateMeterAsync(
        string fileName, UpdateFileType uft, IUpdateManager updater, bool skipEnterDfu
    )
    {
        JsonResponse? result = null;

        string NullOrEmpty = Resources.GIDS_CannotBeNullOrEmpty;

        if (string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentNullException(nameof(fileName), NullOrEmpty);
        }

        if (null == updater)
        {
            throw new ArgumentNullException(nameof(updater), NullOrEmpty);
        }

        try
        {
            updater.UpdateProgress += OnUpdateProgress;

            switch (uft)
            {
                case UpdateFileType.Mx21Firmware:
                    bool isInDfuMode = skipEnterDfu;

                    if (!skipEnterDfu)
                    {
                        // The helper is told to expect a DFU-mode device before the switch is
                        // requested.
                        _spartanConnectedDeviceHelper.ExpectingDfuModeDevice(Connection);

                        using var dfuResponse = await EnterDfuMode().ConfigureAwait(false);

                        // A null response counts as failure to enter DFU mode.
                        isInDfuMode = dfuResponse?.Success ?? false;

                        if (!isInDfuMode)
                        {
                            result = new JsonResponse(dfuResponse);
                        }
                    }

                    if (isInDfuMode)
                    {
                        result = await updater.UpdateAsync(fileName, uft, this).ConfigureAwait(false);
                    }
                    else
                    {
                        string tab   = Environment.NewLine;
                        string LDMsg = $"Upgrading: {ModelKey}{tab}{tab}{Resources.GIDS_UnableToEnterDFUMode}{tab}{tab}{result!.ErrorMsg}";
                        WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", LDMsg));
                    }

                    break;
                case UpdateFileType.ePsdFile:
                    CancellationToken cancelToken   = new CancellationToken();
                    // HTTP upload is preferred, and the mass-storage drive is the fallback when it
                    // is not available.
                    bool              isHttpUpload  = await IsHttpUploadAvailable();

                    if (isHttpUpload)
                    {
                        result = await UploadUpdateFileAsync(UpdateUploadType.eSpartanMeter, fileName, cancelToken);
                    }
                    else
                    {
                        // use msc supported patchwork
                        using var d = await WaitForMassStorageModeAndDrive().ConfigureAwait(false);

                        if (d?.Data?.Success ?? false)
                        {
                            // For serial number 1234 the file is copied to the drive as
                            // "Poseidon-1234.opx21". The copy happens only when waiting for the
                            // drive succeeded, and the drive response becomes the result either
                            // way.
                            var renamedFile = $"Poseidon-{SerialNumber}.opx21";

                            await CopyFileToMassStorageDrive(fileName, renamedFile);
                        }

                        result = new JsonResponse(d?.Data);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            string msg = ex.ToFullExceptionString();
            // If the failure happened before any result was built, a failed ExceptionThrown
            // response is created so the message can be appended.
            result ??= new JsonResponse { Success = false, Error = LDError.ExceptionThrown };
            result.ErrorMsg = result.ErrorMsg.AppendMessage($"Exception: {msg}");
        }
        finally
        {
            updater.UpdateProgress -= OnUpdateProgress;
            _spartanConnectedDeviceHelper.CancelExpectationOfDfuModeDevice();
        }

        return result ?? new JsonResponse();
    }

    /// <summary>
    /// Loads all meter properties the first time flags arrive while the connection is up. On a USB
    /// mass-storage connection this happens only while the view is open.
    /// </summary>
    public override async Task<RunState> OnMeterRunFlagsChange(uint flags)
    {
        if (null == SystemPropsJson)
        {
            if (Connection.IsConnected)
            {
                if (Connection.ConnectionType != ConnectionType.USBMassStorage || IsViewOpen)
                {
                    var sw = Stopwatch.StartNew();
                    await GetAllProperties();
                    sw.Stop();
                }
            }
        }

        // A flags value of exactly 7 marks the SD card as in error, and any other value clears it.
        IsSdCardInError = 7 == flags;

        return await GetMeterRunState(flags);
    }

    /// <summary>
    /// Picks the two states offered as next transitions from the current state. For example, Idle
    /// offers eStoring and eProcessing. Any state not listed offers Idle plus armed auto or armed
    /// manual, depending on IsAutoStoreEnabled.
    /// </summary>
    public override Task OnMeterRunStateChange(RunState runState)
    {
        var runStateStr = ShowDebug ? Enum.GetName(typeof(RunState), runState) : string.Empty;

        switch (runState)
        {
            case RunState.Idle:
                MeterRunStateChange1 = RunState.eStoring;
                MeterRunStateChange2 = RunState.eProcessing;
                break;
            case RunState.eProcessing:
                MeterRunStateChange1 = RunState.Idle;
                MeterRunStateChange2 = RunState.eStoring;
                break;
            case RunState.eArmedAuto:
            case RunState.eArmedManual:
                MeterRunStateChange1 = RunState.Idle;
                MeterRunStateChange2 = RunState.eInvalid;
                break;
            case RunState.eArmedPeak:
                MeterRunStateChange1 = RunState.eStoring;
                MeterRunStateChange2 = RunState.eNotStoring;
                break;
            case RunState.eNotStoring:
                MeterRunStateChange1 = RunState.eNotStoring;
                MeterRunStateChange2 = RunState.eNotStoring;
                break;
            default:
                MeterRunStateChange1 = RunState.Idle;
                MeterRunStateChange2 = IsAutoStoreEnabled ? RunState.eArmedAuto : RunState.eArmedManual;
                break;
        }

        return Task.CompletedTask;
    }

    public override Task OnMeterErrorFlagsChange(uint flags)
    {
        // Bit 16 sets SD card presence and bit 19 sets the firmware/flash mismatch flag; each is
        // recomputed on every call.
        IsSdCardPresent = (flags & 0x00010000u) != 0;
        IsFirmwareFlashMismatch = (flags & 0x00080000u) != 0;
        return Task.CompletedTask;
    }

    public override Task OnOptionFlagsChanged(uint flags)
    {
        // Only bit 6 of the option flags is read.
        IsAgencySupportEnabled = ((flags & 0x40u) != 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the response JSON only when the command succeeded and replied with an array.
    /// Otherwise, or on an exception, the result is an empty array.
    /// </summary>
    public override async Task<JArray> GetUnderrangeValues()
    {
        JArray result = new JArray();
        try
        {
            using var response = await SendSpartanCommand("R142", false).ConfigureAwait(false);

            if (response?.Success == true)
            {
                if ((response.Json as JArray) is JArray arr)
                {
                    result = arr;
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return result;
    }

    public override async Task<JArray> GetNoiseFloorValues()
    {
        JArray result = new JArray();
        try
        {
            using var response = await SendSpartanCommand("R143", false).ConfigureAwait(false);

            if (response?.Success == true)
            {
                if ((response.Json as JArray) is JArray arr)
                {
                    result = arr;
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return result;
    }

    /// <summary>
    /// On success with a numeric reply the array holds one value with one decimal, for example
    /// 57.26 gives "57.3". Any other reply gives "--.-". An exception leaves the array empty.
    /// </summary>
    public override async Task<JArray> GetPeakOverload()
    {
        JArray result = new JArray();
        try
        {
            using var response = await SendSpartanCommand("R145", false).ConfigureAwait(false);
            //Make sure that the tag is what we think it is
            if (response?.Success == true)
            {
                if (response.Json!.Type == JTokenType.Float || response.Json!.Type == JTokenType.Integer)
                {
                    float val = (float)response.Json!;
                    result.Add($"{val:f1}");
                    return result;
                }
            }

            result.Add("--.-");
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return result;
    }

    /// <summary>
    /// The raw reply bytes are read as UTF-8 text and parsed as a double. A failed command or a
    /// failed parse yields InvalidVal. The value is added as JSON text, for example a reply of "42"
    /// adds "42.0".
    /// </summary>
    public override async Task<JArray> GetNumTHRecs()
    {
        JArray result = new JArray();
        double dVal   = LDConstants.InvalidVal;

        try
        {
            const string cmdMask = "D11,live,0,1";
            using var    rawRsp  = await SendSpartanRawCommand(cmdMask, false).ConfigureAwait(false);
            {
                if (rawRsp?.Success == true && rawRsp.Data != null)
                {
                    var success  = double.TryParse(
                        System.Text.Encoding.UTF8.GetString(rawRsp.Data),
                        out dVal
                    );

                    dVal = (success) ? dVal : LDConstants.InvalidVal;
                }
            }

            result.Add(JsonConvert.SerializeObject(dVal));
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return result;
    }

    /// <summary>
    /// A new set is built on each call, so callers may change it freely.
    /// </summary>
    public override Task<HashSet<string>> GetExcludedSettings()
    {
        return Task.FromResult(
            new HashSet<string>() {"TAG_DATE_FORMAT", "TAG_DB_REF", "TAG_BLE_AUTH_KEY",
                                   "TAG_TIME", "TAG_DATE", "TAG_EPOCH_TIME"}
        );
    }

    /// <summary>
    /// File names get ".LD7" appended and are joined with '|'. A command is sent once the list
    /// passes 400 characters or the last file is reached. For files A, B and C that is one command,
    /// "D8,A.LD7|B.LD7|C.LD7". The result stays "Success" once any batch succeeds. An empty list
    /// sends nothing and returns "Failed".
    /// </summary>
    public override async Task<JObject> DeleteFiles(List<FileNode> toDelete)
    {
        bool       first         = true;
        StringBuilder fileList   = new StringBuilder();
        JObject    result        = new JObject { ["Result"] = "Failed"};

        for (int cnt = 0; cnt < toDelete.Count; cnt++)
        {
            if (!first)
            {
                fileList.Append('|');
            }
            fileList.Append(toDelete[cnt].name + ".LD7");
            first = false;
            if (fileList.Length > 400 || cnt + 1 == toDelete.Count)
            {
                var cmdMask = $"D8,{fileList}";

                using var rawRsp = await SendSpartanRawCommand(cmdMask, false).ConfigureAwait(false);

                if (rawRsp?.Success == true)
                {
                    result["Result"] = "Success";
                }

                first = true;
                fileList.Clear();
            }
        }

        return result;
    }

    #endregion

    #region Changes to flags

    /// <summary>
    /// Called through the serialized chain in OnActivated; only the file-system-busy bit is read.
    /// </summary>
    public virtual Task EvaluateIndicatorFlags(uint flags)
    {
        Indicator indvalue  = (Indicator)flags;
        FileSystemBusy = indvalue.HasFlag(Indicator.FileSystemBusy);
        return Task.CompletedTask;
    }

    public virtual Task EvaluateIndicator2Flags(uint flags)
    {
        return Task.CompletedTask;
    }

    public override Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version)
    {
        return CheckAgencyApprovedFirmware(version, MeterType);
    }

    public override Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType)
    {
        return CheckAgencyApprovedFirmware(version, MeterType, IsAgencySupportEnabled);
    }

    public override Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType, bool isEnabled)
    {
        (bool, AgencyType) result = (false, AgencyType.None);

        AgencyApproval approval = new AgencyApproval();
        // The agency is looked up with the meterType and isEnabled arguments passed in here.
        result.Item2   = approval.GetAgency(version, meterType, isEnabled);
        // Approval is true for any agency other than None or Unknown.
        result.Item1   = !(AgencyType.None == result.Item2 || AgencyType.Unknown == result.Item2);

        return Task.FromResult(result);
    }

    /// <summary>
    /// A negative stored period encodes a sub-second value. For example -5 becomes 5 /
    /// SubSecondThFactor, while positive values pass through unchanged. The measurement properties
    /// must already be loaded.
    /// </summary>
    protected override float GetTimeHistPeriod()
    {
        float Value = (float)MeasPropsJson!["TAG_TIME_HIST_PERIOD"]!;

        if (Value < 0)
        {
            Value /= -LDConstants.SubSecondThFactor;
        }

        return Value;
    }

    #endregion

    #region Disposable

    /// <summary>
    /// Managed resources are released only when disposing is true. IsDisposed is set through its
    /// property so that observers get a change notification. The base Dispose runs in finally, even
    /// if local cleanup throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    (CommAdapter as BrireTo.SDK.LorvaDex.MVVM.ReactiveObservableBase)?.Dispose();
                    CommAdapter = null;
                    _disposables?.Dispose();
                    _disposables = null;
                }

                IsDisposed = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    #endregion
}
