/*
 * Minimal meter model: GetAllProperties does nothing, GetProperties returns an empty object, and
 * the run state is always Stopped. It can be created through an async factory that hands back the
 * instance only after initialization, or bound to a local TCP endpoint with
 * CreateLocalHostMeterModel. That method initializes the connection, then the model, and then
 * activates both. Initialization and disposal follow the same pattern as HvmMeterModelBase.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
namespace BrireTo.SDK.ObviRa.Models;

public class NewMeterModel : MeterModelBase, INewMeterModel
{
    private Task _initialization;

    private CompositeDisposable _disposables;

    private int _activatedCount;

    private bool _isDisposed;

    public static Task<INewMeterModel> FactoryCreateAsync(ILDConnection conn, ILogProvider logProvider)
    {
        var instance = new NewMeterModel(conn, logProvider);
        // Awaiting callers get the model only after Initialization has completed.
        return instance.FactoryInitializeAsync();
    }

    private async Task<INewMeterModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        await base.Initialization;
        this.WhenActivated(async d => await OnActivated(d));
    }

    public NewMeterModel(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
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
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// When Connection is null, the host part is empty and the key is the label followed by a
    /// space.
    /// </summary>
    public override string ModelKey => LDConstants.NewMeterString + " " + Connection?.Host;

    public override Task GetAllProperties() => Task.CompletedTask;

    public override Task<JObject> GetProperties(PropSetType propSet) => Task.FromResult(new JObject());

    /// <summary>
    /// Ignores the flags.
    /// </summary>
    public override Task<RunState> GetMeterRunState(uint flags) => Task.FromResult(RunState.Stopped);

    public static async Task<IMeterModel> CreateLocalHostMeterModel(ILogProvider logProvider, int port, string serialNumber = null)
    {
        // The port is cast to ushort, so in an unchecked context a value above 65535 wraps, for
        // example 65536 becomes 0. The timeout is 120000 ms, which is two minutes.
        var connParams = new ConnectionParams
        {
            host = LDConstants.IPv4Localhost,
            port = (ushort)port,
            serialNumber = serialNumber,
            connectionType = ConnectionType.TCPIP,
            timeOutMS = 120000
        };
        var conn = new Connection(connParams);
        // The connection is fully initialized before the model is built on it.
        await conn.Initialization;
        var res = new NewMeterModel(conn, logProvider);
        // The model's initialization completes before its meter type is set and before activation.
        await res.Initialization;
        res.MeterType = (MeterType)(-1);
        // Activates the connection first, then the model, whose WhenActivated hook runs
        // OnActivated.
        conn.Activator.Activate();
        res.Activator.Activate();
        return res;
    }

    #region IDispose

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // A repeat call skips the local cleanup but still reaches base.Dispose through the
            // finally block.
            if (_isDisposed) return;
            if (disposing)
            {
                _disposables?.Dispose();
                // Clearing the field means a later pass cannot dispose the set again.
                _disposables = null;
            }

            // Set through the property so the change notification is raised.
            IsDisposed = true;
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
    #endregion
}
