/*
 * View model for a help dialog with Close and Okay commands. The constructor starts
 * InitializeAsync, which sets the title and registers an activation handler. FactoryCreateAsync
 * hands out the instance only after that task has finished. The commands are created inside the
 * activation handler, so they stay null until the view activates. Both commands set Result, false
 * for Close and true for Okay, and then invoke RequestClose when it has been set.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using BrireTo.SDK.LorvaDex.Interface;
using System.Runtime.Versioning;

namespace BrireTo.SelmeVex.G4.ViewModels.Dialogs
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class SetupManagerHelpDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        private CompositeDisposable? _disposables;

        public static Task<SetupManagerHelpDialogViewModel> FactoryCreateAsync()
        {
            var vm = new SetupManagerHelpDialogViewModel();
            return vm.FactoryInitializeAsync();
        }

        private async Task<SetupManagerHelpDialogViewModel> FactoryInitializeAsync()
        {
            // Waits on the task that the constructor started, so the instance returned by the
            // factory has its title set and its activation hook registered.
            await Initialization;
            return this;
        }

        #region Initialization

        private readonly Task _initialization;
        public virtual Task Initialization => _initialization;

        private async Task InitializeAsync()
        {
            Title = "Push Settings to Multiple Meters Help";

            // ReactiveUI runs this callback on each activation and disposes d on deactivation.
            this.WhenActivated(d => OnActivated(d));

            // Makes the initialization task finish asynchronously rather than completing inside
            // the constructor call.
            await Task.Yield();
        }

        #endregion //Initialization

        public SetupManagerHelpDialogViewModel()
        {
            _disposables = [];
            _initialization = InitializeAsync();
        }

        #region Activation / Deactivation

        #region Commands

        public ReactiveCommand<Unit, Unit> CloseCommand;
        public ReactiveCommand<Unit, Unit> OkayCommand;

        #endregion

        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Runs again on every activation, so each activation replaces both command
                // instances with new ones.
                CloseCommand = ReactiveCommand.CreateFromObservable(OnClose);
                OkayCommand = ReactiveCommand.CreateFromObservable(OnOkay);

                Disposable
                .Create(() =>
                {
                })
                .DisposeWith(d);
            }
            catch (Exception ex)
            {
                // An exception while the commands are created is discarded, and activation still
                // returns a completed task.
                _ = ex.Message;
            }
            return Task.CompletedTask;
        }

        #endregion //Activation / Deactivation

        #region Properties

        private bool _isDisposed;
        public bool IsDisposed
        {
            get { return _isDisposed; }
            set { this.RaiseAndSetIfChanged(ref _isDisposed, value); }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set { this.RaiseAndSetIfChanged(ref _title, value); }
        }

        #endregion //Properties

        #region Interface implementation

        public bool? Result { get; set; }

        public bool IsModal { get; set; }

        public Action? RequestClose { get; set; }

        #endregion //Interface implementation

        #region Methods

        public IObservable<Unit> OnClose()
        {
            Result = false;
            RequestClose?.Invoke();
            // Completes without emitting, so CloseCommand produces no value, while OkayCommand
            // emits one Unit.
            return Observable.Empty<Unit>();
        }

        public IObservable<Unit> OnOkay()
        {
            Result = true;
            RequestClose?.Invoke();
            return Observable.Return<Unit>(Unit.Default);
        }

        #endregion //Methods

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The flag makes repeated Dispose calls skip the cleanup, but base.Dispose in the
                // finally block still runs on every call.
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
    }
}
