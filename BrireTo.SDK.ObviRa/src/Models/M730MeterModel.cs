/*
 * Models an M730 meter on top of the Spartan base model. Construction starts initialization at
 * once: it waits for the base, sets the status function, then hooks activation, and the static
 * factory hands out the model only after that completes. Live updates add a background
 * battery-health query from an ESR reading, then run the base group polling. Firmware updates go
 * through DFU mode and the supplied updater, while options files are copied to the meter's
 * mass-storage drive. For the length of an update the model listens to the updater's progress and
 * keeps the connected-device helper's DFU expectation. Disposal releases the comm adapter and the
 * owned disposables before deferring to the base.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.Messaging;

namespace BrireTo.SDK.ObviRa.Models;

public class M730MeterModel : SpartanMeterModelBase, IM730MeterModel
{
    private Task _initialization;
    private bool _isDisposed = false;
    private CompositeDisposable _disposables;
    private int _activatedCount;

    /// <summary>
    /// Callers receive the model only after the base and this class's initialization have both
    /// finished; an initialization exception surfaces when the returned task is awaited.
    /// </summary>
    public static Task<IM730MeterModel> FactoryCreateAsync(ILDConnection conn, ILogProvider logProvider, IPlatformUtilities platformUtilities, ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper, IPersistenceManager persistenceManager)
    {
        var model = new M730MeterModel(conn, logProvider, platformUtilities, spartanConnectedDeviceHelper, persistenceManager);
        return model.FactoryInitializeAsync();
    }

    private async Task<IM730MeterModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        await base.Initialization;
        StatusUpdateFunc = "";
        // The activation hook is registered only after the base has initialized, so OnActivated
        // cannot run before that point.
        this.WhenActivated(async d => await OnActivated(d));
        
    }

    public M730MeterModel(ILDConnection conn, ILogProvider logProvider, IPlatformUtilities platformUtilities, ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper, IPersistenceManager persistenceManager) : base(conn, logProvider,  platformUtilities, spartanConnectedDeviceHelper, persistenceManager)
    {
        _disposables = new CompositeDisposable();
        _initialization = InitializeAsync();
    }

    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            Disposable.Create(() =>
            {
            }).DisposeWith(d);
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }

    #region IDisposable Support

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }
    #endregion

    /// <summary>
    /// The ESR query is fired and forgotten, and the returned task tracks only the G9 group
    /// updates. BatteryHealth can therefore change after a caller's await has completed.
    /// </summary>
    public override Task<JObject> StartLiveDataUpdates()
    {
        //override, used the band 1 esr reading for battery health
        SendSpartanRawCommand("R157").ContinueWithAsync(response =>
        {
            if (float.TryParse(response.Data, out float esr))
            {
                // The reply is scaled by 0.001 before it is graded; for example, "6200" becomes
                // 6.2, which maps to Fair.
                esr *= 0.001f;
                BatteryHealth = GetBatteryHealthFromEsr(esr);
            }
            else
            {
                // A reply that does not parse as a float marks the battery health Unknown instead
                // of leaving the old value.
                BatteryHealth = BatteryHealth.Unknown;
            }
        }).SafeFireAndForget();
        
        return StartGroupCommandUpdates("G9");
    }

    public override async Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, IUpdateManager updater, bool skipEnterDfu = false)
    {
        // Argument checks throw before the progress handler is attached, so the finally block
        // never runs for invalid input.
        if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException(nameof(fileName), Resources.GIDS_CannotBeNullOrEmpty);
        if (updater == null) throw new ArgumentNullException(nameof(updater), Resources.GIDS_CannotBeNullOrEmpty);
        JsonResponse Response = null;
        try
        {
            updater.UpdateProgress += OnUpdateProgress;
            switch (uft)
            {
                case UpdateFileType.M730Firmware: //DFU update
                    {
                        //Vast majority of the time, we are already in DFU mode - so we need to check first
                        bool alreadyDfuMode = skipEnterDfu;
                        if (alreadyDfuMode is false)
                        {
                            // The helper is told to expect a DFU-mode device on this connection
                            // before the switch. The finally block clears that expectation on
                            // every path.
                            _spartanConnectedDeviceHelper.ExpectingDfuModeDevice(Connection);

                            //Enter DFU mode
                            using var response = await EnterDfuMode().ConfigureAwait(false);
                            // A null reply counts as a failure to enter DFU mode.
                            alreadyDfuMode = response?.Success ?? false;
                            if (alreadyDfuMode is false)
                            {
                                // The failed reply is kept so that its ErrorMsg can be shown in
                                // the message box below.
                                Response = new JsonResponse(response);
                            }
                        }
                        

                        if (alreadyDfuMode)
                        {
                            Response = await updater.UpdateAsync(fileName, uft, this).ConfigureAwait(false);
                        }
                        else
                        {
                            // When DFU mode was not reached, the updater is never called; the user
                            // is shown the failure and Response keeps the failed reply.
                            string NewLineChars = System.Environment.NewLine;
                            var msg = $"Upgrading: {ModelKey}{NewLineChars}{NewLineChars}{Resources.GIDS_UnableToEnterDFUMode}{NewLineChars}{NewLineChars}{Response.ErrorMsg}";
                            WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                        }

                    }
                    break;
                case UpdateFileType.M730Options: // Application update
                    {
                        using (var t = await WaitForMassStorageModeAndDrive().ConfigureAwait(false))
                        {
                            // The options file is copied only when mass-storage mode succeeds, but
                            // the response always wraps the mode result.
                            if (t?.Data?.Success == true)
                            {
                                var name = $"Spartan-{SerialNumber}.op730";
                                await CopyFileToMassStorageDrive(fileName, name);
                            }
                            Response = new JsonResponse(t?.Data);
                        }
                    }
                    break;
            }

        }
        catch (Exception e)
        {
            var eMessage = e.ToFullExceptionString();
            // An existing response, such as a DFU failure, is kept and the exception text is
            // appended to it; otherwise a failure with ExceptionThrown is created.
            Response ??= new JsonResponse() { Success = false, Error = LDError.ExceptionThrown };
            Response.ErrorMsg = Response.ErrorMsg.AppendMessage($"Exception: {eMessage}");
        }
        finally
        {
            updater.UpdateProgress -= OnUpdateProgress;
            _spartanConnectedDeviceHelper.CancelExpectationOfDfuModeDevice();
        }

        // A file type that matches neither case leaves Response null, so the caller gets a default
        // JsonResponse.
        return Response ?? new JsonResponse();
    }
    /// <summary>
    /// Each file is tried up to three times and stops at the first "Success". The overall result
    /// becomes Success if any single file was deleted, even when others failed. An empty list
    /// returns Failed, and an exception on one file is logged before the loop moves on to the next
    /// file.
    /// </summary>
    public override async Task<JObject> DeleteFiles(List<FileNode> toDelete)
    {
        var retObj = new JObject { ["Result"] = "Failed" };
        foreach (var file in toDelete)
        {
            try
            {
                int retry = 3;
                bool deleted = false;
                // The post-decrement tests the old value, so only 3, 2 and 1 pass, giving at most
                // three DeleteFile calls.
                while ((retry--) > 0 && !deleted)
                {
                    var DelResults = await DeleteFile(file.name, "LD7", 0);
                    // A reply with no Result entry throws here; the catch below logs it and ends
                    // the retries for that file.
                    if (DelResults["Result"].ToString() == "Success")
                    {
                        deleted = true;
                        retObj["Result"] = "Success";
                    }
                }
            }
            catch (Exception ex)
            {
                _logMeterConnections?.Error(ex);
            }
        }

        return retObj;
    }

    /// <summary>
    /// ESR grades are: 7.5 and above is Good, 5.8 up to 7.5 is Fair, and above 0 but under 5.8 is
    /// Replace. Zero, negative and NaN values all fall through to Unknown.
    /// </summary>
    private BatteryHealth GetBatteryHealthFromEsr(float esr)
    {
        var health = BatteryHealth.Unknown;
        if (esr >= 7.5f)
        {
            health = BatteryHealth.Good;
        }
        else if (esr >= 5.8f)
        {
            health = BatteryHealth.Fair;
        }
        else if (esr > 0)
        {
            health = BatteryHealth.Replace;
        }

        return health;
    }

    /// <summary>
    /// Managed cleanup runs only on the first call with disposing true. The comm adapter is
    /// disposed only if it is a ReactiveObservableBase, but it is set to null either way, and
    /// base.Dispose is reached on every call.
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
}
