using BrireTo.SelmeVex.DFUFwUpgrader;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDUpdateManager.Base;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDUpdateManager.Managers;

/// <summary>
/// Provides update management capabilities for calibrator devices, including asynchronous update operations and
/// firmware update progress reporting.
/// </summary>
/// <remarks>UpdateCalibrator exposes methods and events for initiating and monitoring updates to calibrator
/// instruments. It supports asynchronous update scenarios, and raises progress notifications
/// during firmware updates. Instances of this class should be disposed when no longer needed to release associated
/// resources. This class is typically used in embedded device environments where firmware or configuration updates need
/// to be managed programmatically.</remarks>
public class UpdateCalibrator : UpdateManagerBase, IUpdateManager
{
    private Task _initialization;
    private bool _isDisposed = false;

    private IFirmwareUpdate _firmwareUpdater;
    private bool _firmwareUpdateFailed;
    private string _firmwareUpdateFailureMessage = string.Empty;
    private CompositeDisposable _disposables;

    public static Task<IUpdateManager> FactoryCreateAsync()
    {
        UpdateCalibrator instance = new UpdateCalibrator();
        // Hands back the instance only after initialization has completed, so callers never get a
        // manager whose firmware updater is unset.
        return instance.FactoryInitializeAsync();
    }

    private async Task<IUpdateManager> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization
    {
        get
        {
            return _initialization;
        }
    }

    private async Task InitializeAsync()
    {
        // Base initialization must finish before the updater is created and its progress event is
        // hooked up.
        await base.Initialization;

#pragma warning disable CS8601
        _firmwareUpdater = new FirmwareUpdate();
        // This subscription is removed in Dispose; without that, the updater would keep this
        // instance alive and keep raising progress on it.
        _firmwareUpdater.OnFirmwareUpdateProgress += OnFirmwareUpdateProgress;
#pragma warning restore CS8601
    }

    public UpdateCalibrator()
    {
        _disposables = [];
#pragma warning disable CS8601
        // Started in the constructor and awaited by the factory, so direct construction leaves the
        // updater null until this task completes.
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
    /// <remarks>Subscribe to this event to receive notifications about the progress of an update, such as
    /// file transfer or installation steps. The event handler receives detailed progress information encapsulated in
    /// the ProgressEventArgs parameter. Update progress may be reported from a background thread; if you need to update
    /// user interface elements, marshal your code to the appropriate thread context.</remarks>
    public override event EventHandler<ProgressEventArgs> UpdateProgress;

    public override Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, IMeterModel model)
    {
        // A null model leaves debug output off and ClassAndKey empty, and the update still runs.
        ShowDebug = model != null ? model.ShowDebug : false;
        ClassAndKey = model?.ClassAndKey ?? string.Empty;
        // DFU locates the device itself, so no connection string is needed.
        return UpdateAsync(fileName, updateType, "");
    }

    public override async Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, string connString)
    {
        JsonResponse returnValue = new JsonResponse();
        // These values are passed in as zero and the results are ignored; only the parse success
        // flag is used.
        ushort deviceVendor = 0;
        ushort productVendor = 0;
        ushort alternateSetting = 0;

        try
        {
            _firmwareUpdateFailed = false;
            _firmwareUpdateFailureMessage = string.Empty;
            (bool result, _, _, _) = await _firmwareUpdater!.ParseDFU_File(fileName, deviceVendor, productVendor, alternateSetting).ConfigureAwait(false);
            // If parsing fails, Success stays at its default and no error code or message is set.
            if (result)
            {
                // Failures are reported through the progress event, which OnFirmwareUpdateProgress keeps.
                await _firmwareUpdater.UpdateFirmware(fileName, false).ConfigureAwait(false);
                returnValue.Success = !_firmwareUpdateFailed;
                if (_firmwareUpdateFailed)
                {
                    returnValue.Error = LDError.DefDriverFailure;
                    returnValue.ErrorMsg = string.IsNullOrWhiteSpace(_firmwareUpdateFailureMessage)
                        ? Resources.GIDS_DfuFirmwareUpdateFailed
                        : _firmwareUpdateFailureMessage;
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
    /// Handles firmware update progress notifications and forwards them to subscribed listeners.
    /// </summary>
    /// <remarks>This method is typically invoked as an event handler when firmware update progress is
    /// reported. It translates the firmware update progress event into a format suitable for general progress
    /// listeners, such as UI components or logging services. The method does not block the calling thread and assumes
    /// progress values are updated in real time during firmware operations.</remarks>
    /// <param name="sender">The source of the firmware update progress event. This parameter identifies the object that raised the event.</param>
    /// <param name="e">An object containing information about the firmware update progress, including the progress percentage and status message.</param>
    public void OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
    {
        if (e.Failed)
        {
            _firmwareUpdateFailed = true;
            _firmwareUpdateFailureMessage = e.Message;
        }
        // Percentage is truncated toward zero by the int cast, so 99.9 is reported as 99.
        UpdateProgress?.Invoke(this, new ProgressEventArgs(e.Message, (int)e.Percentage));
    }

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
}
