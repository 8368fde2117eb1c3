/*
 * A scaffold view model showing the lifecycle pattern used by the other view models. The
 * constructor creates the disposable container and starts InitializeAsync, which registers the
 * activation handler. FactoryCreateAsync constructs an instance and hands it back only after
 * Initialization finishes. Dispose releases owned subscriptions once and always calls the base
 * implementation.
 */
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex;
using System.Linq.Expressions;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using System;
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

/// <summary>
/// Template for scaffolding new ViewModels.
/// </summary>
internal class ViewModelTemplate : ReactiveObservableBase, IAsyncInitialization
{
    private readonly Task _initialization;
    private bool _isDisposed;
    private CompositeDisposable? _disposables;
    private int _activatedCount;


    /// <summary>
    /// The returned task completes with the instance once Initialization has finished, so callers
    /// never receive a half-initialized object.
    /// </summary>
    public static Task<ViewModelTemplate> FactoryCreateAsync(IMeterModel model)
    {
        ViewModelTemplate @this = new(model);
        return @this.FactoryInitializeAsync();
    }

    /// <summary>
    /// Waits for initialization to complete and returns this instance.
    /// </summary>
    /// <returns></returns>
    private async Task<ViewModelTemplate> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }


    public virtual Task Initialization
    {
        get { return _initialization; }
    }

    private async Task InitializeAsync()
    {
        // Task.Delay(0) completes immediately, so WhenActivated is registered synchronously during
        // construction.
        await Task.Delay(0);

        //
        // Respond to ViewModel lifecycle events.
        // Use the WhenActivated extension method to manage subscriptions and their eventual disposal.
        //
        this.WhenActivated(async d => await OnActivated(d));
    }

    public ViewModelTemplate(IMeterModel model) : base()
    {
        _disposables = new CompositeDisposable();
        _initialization = InitializeAsync();
    }

    private async Task OnActivated(CompositeDisposable d)
    {
        try
        {
            // Registers a no-op action that runs when the activation scope is disposed on
            // deactivation.
            Disposable.Create(() => { }).DisposeWith(d);
        }
        catch (Exception x) { var _ = x.Message; }
        await Task.FromResult(Task.CompletedTask);
    }

    public bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    #region Dispose

    /// <summary>
    /// Guarded by _isDisposed so repeat calls do nothing. The base Dispose runs in finally even if
    /// releasing subscriptions throws.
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
