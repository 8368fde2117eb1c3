using System.Reactive.Disposables;
using System.Reactive.Subjects;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.Base;

/// <summary>
/// State behind the activation pipelines of OnActivated: the serial status cycle, the update and
/// status monitors and the browser-open update lock.
/// </summary>
public abstract partial class MeterViewModelBase
{
    private IDisposable? _serialSub = Disposable.Empty;
    private IDisposable? _updateMonitor = Disposable.Empty;
    private IDisposable? _statusMonitor = Disposable.Empty;
    private IDisposable? _updateLockDuringBrowserOpen = Disposable.Empty;
    private bool _isTabConnectable;
    private bool _isUpdateBlocked;
    private bool _forceRefreshConfig;
    private DateTime _lastStatusSentAt = DateTime.MinValue;

    /// <summary>Set once the tab has been activated and may connect.</summary>
    public bool IsTabConnectable
    {
        get => _isTabConnectable;
        set => this.RaiseAndSetIfChanged(ref _isTabConnectable, value);
    }

    /// <summary>Blocks updates while a browser is open; lifted when no update is executing.</summary>
    public bool IsUpdateBlocked
    {
        get => _isUpdateBlocked;
        set => this.RaiseAndSetIfChanged(ref _isUpdateBlocked, value);
    }

    /// <summary>Set when the last status is too old, so the next status read asks for the full config.</summary>
    public bool ForceRefreshConfig
    {
        get => _forceRefreshConfig;
        set => this.RaiseAndSetIfChanged(ref _forceRefreshConfig, value);
    }

    /// <summary>True once the meter's status has been read and holds values.</summary>
    public bool ConfigPresent => StatusJson?.HasValues == true;

    /// <summary>Fires when the update message changes, so the status cycle re-runs.</summary>
    public IObservable<string> UpdateMessageNow => this.WhenAnyValue(x => x.UpdateMessage);

    /// <summary>Serial replies that allow the file list to be refreshed.</summary>
    public ISubject<IList<MessageHttp>> SerialListRefresh { get; } = new Subject<IList<MessageHttp>>();

    /// <summary>When the last status request was sent to the meter.</summary>
    public DateTime LastStatusSentAt() => _lastStatusSentAt;

    /// <summary>
    /// Sends a status request when the meter is connected and answers the connection type and
    /// whether the config is present, the values the status cycle watches.
    /// </summary>
    private async Task<(ConnectionType, bool)> CheckMeterOnQueue()
    {
        if (Model?.Connection?.IsConnected == true)
        {
            await SendStatusRequest(ForceRefreshConfig ? StatusInfo.Full : StatusInfo.Status).ConfigureAwait(false);
        }

        return (Model?.Connection?.ConnectionType ?? ConnectionType.Offline, ConfigPresent);
    }

    private async Task OnUpdateMonitor()
    {
        if (Model?.Connection?.IsConnected == true)
        {
            await SendStatusRequest(StatusInfo.Fast).ConfigureAwait(false);
        }
    }

    private async Task SendStatusRequest(StatusInfo info)
    {
        _lastStatusSentAt = DateTime.Now;
        using var response = await RefreshStatus(info).ConfigureAwait(false);
        if (response?.Success == true && info == StatusInfo.Full)
        {
            ForceRefreshConfig = false;
        }
    }

    /// <summary>Takes the online state from the model's connection: any but an offline one, as SetOnline.</summary>
    private void OnStatusMonitor() => IsOnline = Model?.Connection is { } c && c is not BrireTo.SDK.LDConnectionStd.Models.OfflineConnection;

    /// <summary>Has bindings read the file state again when the panel's update state changes.</summary>
    private void CheckAllFilesState() => this.RaisePropertyChanged(nameof(MeterFileState));

    /// <summary>Re-evaluates whether the meter is listed when what the list shows changes.</summary>
    private void CheckShowInListOnline() => this.RaisePropertyChanged(nameof(ShowInList));

    private JsonResponse? Connect(string? query) => Model?.Connection?.Connect(query);

    /// <summary>
    /// Copies a file between the PC and the meter unchanged: upload sends localPath to the meter
    /// as remoteName; otherwise the meter's remoteName of the given type is written to localPath.
    /// </summary>
    public async Task TransferFile(bool upload, VerbatimTransferFileType type, string remoteName, string localPath)
    {
        if (upload)
        {
            using var source = File.OpenRead(localPath);
            await Model.Connection.Upload(type, remoteName, source).ConfigureAwait(false);
            return;
        }
        var query = $"/v2/sdk?func=download&type={(int)type}&filename={Uri.EscapeDataString(remoteName)}";
        using var stream = await Model.Connection.GetStreamAsync(query, CancellationToken.None).ConfigureAwait(false);
        using var file = File.Create(localPath);
        await stream.CopyToAsync(file).ConfigureAwait(false);
    }
}
