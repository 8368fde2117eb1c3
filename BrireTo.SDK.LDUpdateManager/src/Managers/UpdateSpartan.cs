using BrireTo.SelmeVex.DFUFwUpgrader;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDUpdateManager.Base;
using BrireTo.SDK.LDUpdateManager.Interface;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDUpdateManager.Managers;

/// <summary>
/// Provides functionality for updating Spartan device firmware and managing update progress notifications.
/// </summary>
/// <remarks>UpdateSpartan encapsulates the logic required to perform firmware updates on Spartan devices using DFU
/// (Device Firmware Update) protocols. It exposes events for tracking update progress and supports asynchronous update
/// operations. Instances of this class should be disposed when no longer needed to release associated resources.
/// Thread safety is not guaranteed; perform updates from a single thread or synchronize access as appropriate.</remarks>
public class UpdateSpartan : UpdateManagerBase, IUpdateSpartan
{
    private Task _initialization;
    private bool _isDisposed = false;

    private const int MaximumFirmwareUpdateAttempts = 3;
    private static readonly TimeSpan FirmwareUpdateRetryDelay = TimeSpan.FromSeconds(3);

    private IFirmwareUpdate _firmwareUpdater;
    private bool _firmwareUpdateFailed;
    private readonly object _firmwareUpdateSync = new object();
    private string _firmwareUpdateFailureMessage = string.Empty;
    private bool _suppressFirmwareUpdateFailure;
    private CompositeDisposable _disposables;

    public static Task<IUpdateSpartan> FactoryCreateAsync()
    {
        UpdateSpartan instance = new UpdateSpartan();
        return instance.FactoryInitializeAsync();
    }

    private async Task<IUpdateSpartan> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization
    {
        get { return _initialization; }
    }

    private async Task InitializeAsync()
    {
        await base.Initialization;

#pragma warning disable CS8601
        _firmwareUpdater = new FirmwareUpdate();
        _firmwareUpdater.OnFirmwareUpdateProgress += OnFirmwareUpdateProgress;
#pragma warning restore CS8601
    }

    public UpdateSpartan()
    {
        _disposables = new CompositeDisposable();
#pragma warning disable CS8601
        _initialization = InitializeAsync();
#pragma warning restore CS8601
    }

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    public IFirmwareUpdate FirmwareUpdater
    {
        get => _firmwareUpdater;
        set
        {
            if (_firmwareUpdater != null)
            {
                _firmwareUpdater.OnFirmwareUpdateProgress -= OnFirmwareUpdateProgress;
            }

            _firmwareUpdater = value;

            if (_firmwareUpdater != null)
            {
                _firmwareUpdater.OnFirmwareUpdateProgress += OnFirmwareUpdateProgress;
            }
        }
    }
    /// <summary>
    /// Occurs when the progress of an update operation changes.
    /// </summary>
    /// <remarks>Subscribe to this event to receive notifications about the progress of the update,
    /// including status messages and completion percentage. The event data provides information about the current state
    /// of the update, which can be used to update user interfaces or log progress. This event is typically raised from
    /// a background thread, so event handlers should marshal updates to the appropriate thread if interacting with UI
    /// components.</remarks>
    public override event EventHandler<ProgressEventArgs> UpdateProgress;

    public override Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, IMeterModel model)
    {
        ShowDebug = model != null ? model.ShowDebug : false;
        ClassAndKey = model?.ClassAndKey ?? string.Empty;

        return UpdateAsync(fileName, updateType, "");
    }

    public override async Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, string connString)
    {
        JsonResponse returnValue = new JsonResponse();
        ushort deviceVendor = 0;
        ushort productVendor = 0;
        ushort alternateSetting = 0;

        try
        {
            // Clears the failure state from any earlier update before parsing, so a stale failure
            // cannot leak into this result.
            lock (_firmwareUpdateSync)
            {
                _firmwareUpdateFailed = false;
                _firmwareUpdateFailureMessage = string.Empty;
            }

            (bool result, _, _, _) = await _firmwareUpdater!.ParseDFU_File(fileName, deviceVendor, productVendor, alternateSetting).ConfigureAwait(false);
            // If parsing fails, Success stays at its default and no error code or message is set.
            if (result)
            {
                // Failures are detected through the progress event rather than exceptions, so each
                // attempt resets the flag and checks it after the updater returns.
                for (int attempt = 1; attempt <= MaximumFirmwareUpdateAttempts; attempt++)
                {
                    lock (_firmwareUpdateSync)
                    {
                        _firmwareUpdateFailed = false;
                        _firmwareUpdateFailureMessage = string.Empty;
                        // Failure progress is hidden from subscribers on every attempt except the
                        // last, so only a final failure is shown; with 3 attempts, attempts 1 and
                        // 2 are silent.
                        _suppressFirmwareUpdateFailure = attempt < MaximumFirmwareUpdateAttempts;
                    }

                    await _firmwareUpdater.UpdateFirmware(fileName, false).ConfigureAwait(false);

                    bool updateFailed;
                    lock (_firmwareUpdateSync)
                    {
                        updateFailed = _firmwareUpdateFailed;
                    }

                    if (!updateFailed)
                    {
                        break;
                    }

                    if (attempt < MaximumFirmwareUpdateAttempts)
                    {
                        // Waits 3 seconds before retrying, and not after the final attempt.
                        await Task.Delay(FirmwareUpdateRetryDelay).ConfigureAwait(false);
                    }
                }

                bool failed;
                string failureMessage;
                lock (_firmwareUpdateSync)
                {
                    failed = _firmwareUpdateFailed;
                    failureMessage = _firmwareUpdateFailureMessage;
                    // Turned off again so any failure reported outside this loop still reaches
                    // subscribers.
                    _suppressFirmwareUpdateFailure = false;
                }

                returnValue.Success = !failed;
                if (failed)
                {
                    returnValue.Error = LDError.DefDriverFailure;
                    // Uses the device's own failure text when it has one, otherwise a generic DFU
                    // failure message.
                    returnValue.ErrorMsg = string.IsNullOrWhiteSpace(failureMessage)
                        ? Resources.GIDS_DfuFirmwareUpdateFailed
                        : failureMessage;
                }
            }
        }
        catch (AccessViolationException ex)
        {
            string msg = ex.ToFullExceptionString();
            returnValue.Success = false;
            returnValue.Error = LDError.DefDriverFailure;
            returnValue.ErrorMsg = $"Fail: {msg}";
        }
        catch (Exception ex)
        {
            string msg = ex.ToFullExceptionString();
            returnValue.Success = false;
            returnValue.Error = LDError.General;
            returnValue.ErrorMsg = $"Fail: {msg}";
        }

        return returnValue;
    }

    /// <summary>
    /// Handles firmware update progress notifications and relays them to subscribers.
    /// </summary>
    /// <remarks>This method is an event handler for firmware update progress events. It is typically invoked
    /// by a firmware update process to report ongoing status. The method does not block and should return promptly to
    /// avoid delaying the firmware update. This event is not guaranteed to be raised on a specific thread, so handlers
    /// should not assume a UI thread context.</remarks>
    /// <param name="sender">The source of the firmware update progress event. This parameter can be used to identify the object that raised
    /// the event.</param>
    /// <param name="e">An object containing information about the firmware update progress, including the progress percentage and status
    /// message.</param>
    public void OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
    {
        // The failure is recorded even when it is suppressed, so the retry loop still sees it.
        if (e.Failed)
        {
            lock (_firmwareUpdateSync)
            {
                _firmwareUpdateFailed = true;
                _firmwareUpdateFailureMessage = e.Message;
                if (_suppressFirmwareUpdateFailure)
                {
                    // Returning inside the lock is fine; the lock is released on exit, and no
                    // progress event is raised for suppressed failures.
                    return;
                }
            }
        }

        UpdateProgress?.Invoke(this, new ProgressEventArgs(e.Message, (int)e.Percentage));
    }

    #region IDisposable

    protected override void Dispose(bool disposing)
    {
        try
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                    _disposables = null;
                    // Requires that initialization has completed; if the updater is null, this
                    // line throws.
                    _firmwareUpdater!.OnFirmwareUpdateProgress -= OnFirmwareUpdateProgress;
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
