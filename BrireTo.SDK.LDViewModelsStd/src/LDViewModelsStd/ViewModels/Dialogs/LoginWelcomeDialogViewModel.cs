/*
 * Backs a welcome dialog that exposes a bindable Nickname along with Result and IsModal for the
 * dialog service. FactoryCreateAsync builds the instance and returns it only after the
 * Initialization task finishes, so awaiting it also surfaces any exception from InitializeAsync.
 * InitializeAsync registers an activation callback, and OnActivated attaches an empty disposable
 * to each activation's scope. Dispose tears down the owned disposables once and always forwards to
 * the base.
 */
using ReactiveUI;
using BrireTo.SDK.LorvaDex.MVVM;
using System.Reactive.Concurrency;
using System.Reactive;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using System.Reactive.Linq;
using System.Collections.Concurrent;
using System.Threading.RateLimiting;
using NodaTime;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Prevent throwing an exception when running on MacOS.")]
    public class LoginWelcomeDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        #region Creation/Initialization

        private readonly Task _initialization;
        private CompositeDisposable? _disposables;
        private int _activatedCount = 0;

        public static Task<LoginWelcomeDialogViewModel> FactoryCreateAsync()
        {
            var instance = new LoginWelcomeDialogViewModel();
            return instance.FactoryInitializeAsync();
        }

        private async Task<LoginWelcomeDialogViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// This property is used to determine whether or not the FactoryCreateAsync or FactoryInitializeAsync functions have run to
        /// completion without issue. This can be used by consumers of the SDK to determine whether or not there was a fatal error that
        /// would prevent the software from continuing.
        /// </summary>
        public virtual Task Initialization => _initialization;

        #endregion

        #region Public Properties

        private string _nickname = string.Empty;
        public string Nickname
        {
            get => _nickname;
            set => this.RaiseAndSetIfChanged(ref _nickname, value);
        }

        public bool? Result { get; set; }
        public bool IsModal { get; set; }

        public LoginWelcomeDialogViewModel()
        {  
            // The instance owns this container and releases it in Dispose; activation-scoped items
            // go to the separate scope passed to OnActivated instead.
            _disposables = new CompositeDisposable();

            // Started here and kept so callers can await it through Initialization.
            _initialization = InitializeAsync();
        }

        #endregion

        #region Initialization

        private async Task InitializeAsync()
        {
            // Task.Delay(0) returns an already completed task, so the await continues
            // synchronously and WhenActivated is registered before the constructor returns.
            await Task.Delay(0);

            // The callback runs on every activation, each time with a new scope that is disposed
            // on deactivation.
            this.WhenActivated(async (d) => await OnActivated(d));
        }

        private async Task OnActivated(CompositeDisposable d)
        {
            try
            {

                // The registered action is empty, so disposing the activation scope runs nothing
                // for it.
                Disposable.Create(() => { })
                             .DisposeWith(d);
            }
            catch (Exception _ex)
            {
                // A failure here is caught and only its message is kept in a local, so activation
                // does not throw to the caller.
                var ex = _ex.Message;
            }

            // Awaits an already finished task, so the method completes synchronously.
            await Task.FromResult(Task.CompletedTask);
        }

        #endregion

        #region Command Handlers

        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        private bool _isDisposed;
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Guards against repeated calls: a second Dispose skips cleanup and only reaches
                // the base call.
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose();
                        _disposables = null;
                    }

                    // Set through the property so bindings see the change.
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
}
