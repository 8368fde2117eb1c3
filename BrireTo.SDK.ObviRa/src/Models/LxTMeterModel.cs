// Ignore Spelling: Auth

using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace BrireTo.SDK.ObviRa.Models;

public class LxTMeterModel : SlmMeterModelBase, ILxTMeterModel
{
    /// <summary>
    /// Holds the task started in the constructor; Initialization returns it.
    /// </summary>
    private Task _initialization;
    private CompositeDisposable _disposables;
    private int _activatedCount;
    private bool _isDisposed = false;

    /// <summary>
    /// Callers get the model only after the base and this class have both finished initializing;
    /// awaiting the returned task surfaces any initialization failure.
    /// </summary>
    public static Task<ILxTMeterModel> FactoryCreateAsync(ILDConnection conn, ILogProvider logProvider)
    {
        LxTMeterModel model = new(conn, logProvider);
        return model.FactoryInitializeAsync();
    }

    private async Task<ILxTMeterModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        await base.Initialization;
        // Activation is hooked only after the base has initialized, so OnActivated cannot run
        // before that point.
        this.WhenActivated(async d => await OnActivated(d));
    }

    public LxTMeterModel(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
    {
        _disposables = new CompositeDisposable();
        // Initialization starts here without being awaited; the task is stored so that
        // Initialization and the factory can await it.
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
        // RaiseAndSetIfChanged notifies observers only when the value actually changes.
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    /// <summary>
    /// Owned disposables are released only on the first call with disposing true; base.Dispose sits
    /// in finally, so it runs on every call, even a repeat or one where cleanup throws.
    /// </summary>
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
