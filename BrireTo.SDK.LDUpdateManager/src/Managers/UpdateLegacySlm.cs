using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDUpdateManager.Base;
using BrireTo.SDK.LDUpdateManager.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDUpdateManager.Managers;

/// <summary>
/// Provides functionality for updating legacy SLM devices and monitoring update progress.
/// </summary>
/// <remarks>UpdateLegacySlm encapsulates the logic required to perform firmware or data updates on legacy SLM
/// hardware. It raises progress notifications during update operations, allowing consumers to display progress
/// information to users or automation systems. Instances of this class should be disposed when no longer needed to
/// release associated resources. Thread safety is not guaranteed; perform updates from a single thread or synchronize
/// access externally if required.</remarks>
public class UpdateLegacySlm : UpdateManagerBase, IUpdateLegacySlm
{
    private Task _initialization;
    private bool _isDisposed = false;

    private CompositeDisposable _disposables;

    [DllImport("SlmUpload.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int UploadFirmwareWizardG4([MarshalAs(UnmanagedType.LPStr)] string connectionString, bool bLoadMode);

    [DllImport("SlmUpload.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int UploadNoWizard(SlmUploadType type, [MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.Bool)] bool bLoadMode);

    public static Task<IUpdateLegacySlm> FactoryCreateAsync()
    {
        UpdateLegacySlm instance = new UpdateLegacySlm();
        return instance.FactoryInitializeAsync();
    }

    private async Task<IUpdateLegacySlm> FactoryInitializeAsync()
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
    }

    public UpdateLegacySlm()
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

    /// <summary>
    /// Occurs when update progress information is reported.
    /// </summary>
    /// <remarks>Subscribe to this event to receive notifications about the progress of an update operation.
    /// The event handler receives detailed progress information encapsulated in the ProgressEventArgs parameter.
    /// Progress updates may occur frequently during long-running operations; handlers should avoid blocking to ensure
    /// responsive user interfaces.</remarks>
    public override event EventHandler<ProgressEventArgs> UpdateProgress;

    public override Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType uft, IMeterModel meter)
    {
#pragma warning disable CS8601
        ShowDebug = meter != null ? meter.ShowDebug : false;
        ClassAndKey = meter?.ClassAndKey ?? string.Empty;
#pragma warning restore CS8601

        string connString = string.Empty;
        // The meter must not be null despite the null checks above; a null meter throws here.
        ILDConnection conn = meter!.Connection is OfflineConnection ? meter.SavedConnection : meter.Connection;
        // Offline meters fall back to the saved connection so an update can still target the last
        // known link.
        switch (conn.ConnectionType)
        {
            case BrireTo.SDK.LorvaDex.Legacy.ConnectionType.USB:
                {
                    string cs = StringAttributeExtensions.GetConnectionString(meter.MeterType);
                    // Example: serial 1234 with type string X gives "USB;S1234MX;300".
                    connString = $"USB;S{meter.SerialNumber}M{cs};300";
                    break;
                }
            case BrireTo.SDK.LorvaDex.Legacy.ConnectionType.HttpProxy:
                {
                    int port = conn.Port;
                    uint ip = TaldeFen.IpAddressToNumber(conn.Host);
                    // The host is passed as a numeric IP address, followed by the port and a fixed
                    // 8000 field.
                    connString = $"IPSBC;{ip};{port};8000;";
                    break;
                }
        }

        return UpdateAsync(fileName, uft, connString);
    }

    public override async Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType uft, string connString)
    {
        JsonResponse returnValue = new JsonResponse() { Success = true };
        try
        {
            // Energy calibrator files and options files use their own upload types; every other
            // file type is sent as firmware.
            SlmUploadType type = uft switch
            {
                UpdateFileType.EnergyCalibrator => SlmUploadType.IntEt,
                UpdateFileType.M831Options or UpdateFileType.LxTOptions or UpdateFileType.M831COptions or UpdateFileType.HistoryOptions => SlmUploadType.Options,
                _ => SlmUploadType.Firmware,
            };

            int result = -1;

            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
            // The native upload call runs through the UI dispatcher, and the TaskCompletionSource
            // carries its result back to this method.
            await Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
            {
                // If UploadNoWizard throws, SetResult is never called and the await below never
                // completes.
                tcs.SetResult(UploadNoWizard(type, connString, fileName, true));
            });

            result = await tcs.Task;

            if (result < 0)
            {
                returnValue.Success = false;
                // -2 means the file is incompatible; any other negative code is treated as a
                // connection failure, and zero or above means success.
                returnValue.Error = (-2) == result ? LDError.InvalidFileFormat : LDError.CommunicationsError;
                returnValue.ErrorMsg = ((-2) == result) ? Resources.GIDS_IncompatibleFirmwareFile : Resources.GIDS_UNABLE_TO_CONNECT;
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

    private void OnUpdateProgress()
    {
        // Always reports a null message and 0 percent.
        UpdateProgress?.Invoke(this, new ProgressEventArgs(null, 0));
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
