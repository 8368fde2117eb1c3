using System.Reactive.Disposables;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.MVVM;
using System.Reactive.Concurrency;
using System.Reactive;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Threading.Tasks;
using System.IO;
using CommunityToolkit.Mvvm.Messaging;
using System.Reactive.Linq;
using System.Collections.Concurrent;
using System.Threading.RateLimiting;
using NodaTime;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    /// <summary>
    /// Dialog that asks which of two duplicate meters to keep. Result is true to keep meter 1 and
    /// false to keep meter 2 or cancel.
    /// </summary>
    public class DuplicateMeterDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        #region Creation/Initialization

        private readonly Task _initialization;
        private CompositeDisposable? _disposables;
        private int _activatedCount = 0;

        /// <summary>
        /// Preferred way to build the dialog: the returned task completes only after
        /// InitializeAsync has finished, so the caller gets a ready instance.
        /// </summary>
        public static Task<DuplicateMeterDialogViewModel> FactoryCreateAsync()
        {
            var instance = new DuplicateMeterDialogViewModel();
            return instance.FactoryInitializeAsync();
        }

        private async Task<DuplicateMeterDialogViewModel> FactoryInitializeAsync()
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

        private string _title = Resources.GIDS_WARNING;
        /// <summary>
        /// Sets the Title of the dialog box
        /// </summary>
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private string _meter1Name = Resources.GIDS_meter + " 1";
        /// <summary>
        /// Gets or sets the name of the first meter (e.g. "Meter 1" or "Nickname1")
        /// </summary>
        public string Meter1Name
        {
            get => _meter1Name;
            private set => this.RaiseAndSetIfChanged(ref _meter1Name, value);
        }

        private string _meter2Name = Resources.GIDS_meter + " 2";
        /// <summary>
        /// Gets or sets the name of the second meter (e.g. "Meter 2" or "Nickname2")
        /// </summary>
        public string Meter2Name
        {
            get => _meter2Name;
            private set => this.RaiseAndSetIfChanged(ref _meter2Name, value);
        }

        private string _keepMeter1 = Resources.GIDS_keepMeter + " 1";
        /// <summary>
        /// Gets or sets the name of the first meter (e.g. "Keep Meter 1" or "Keep Nickname1")
        /// </summary>
        public string KeepMeter1
        {
            get => _keepMeter1;
            private set => this.RaiseAndSetIfChanged(ref _keepMeter1, value);
        }

        private string _keepMeter2 = Resources.GIDS_keepMeter + " 2";
        /// <summary>
        /// Gets or sets the name of the second meter (e.g. "Keep Meter 2" or "Keep Nickname2")
        /// </summary>
        public string KeepMeter2
        {
            get => _keepMeter2;
            private set => this.RaiseAndSetIfChanged(ref _keepMeter2, value);
        }

        private string _meterOneNickname = string.Empty;
        /// <summary>
        /// Gets or sets the nickname for the first meter
        /// </summary>
        public string MeterOneNickname
        {
            get => _meterOneNickname;
            set => this.RaiseAndSetIfChanged(ref _meterOneNickname, value);
        }

        private string _meterOneHost = string.Empty;
        /// <summary>
        /// Gets or sets the hostname or IP address for the first meter
        /// </summary>
        public string MeterOneHost
        {
            get => _meterOneHost;
            set => this.RaiseAndSetIfChanged(ref _meterOneHost, value);
        }

        private string _meterOneProject = string.Empty;
        /// <summary>
        /// Gets or sets the project/location name for the first meter
        /// </summary>
        public string MeterOneProject
        {
            get => _meterOneProject;
            set => this.RaiseAndSetIfChanged(ref _meterOneProject, value);
        }

        private string _meterTwoNickname = string.Empty;
        /// <summary>
        /// Gets or sets the nickname for the second meter
        /// </summary>
        public string MeterTwoNickname
        {
            get => _meterTwoNickname;
            set => this.RaiseAndSetIfChanged(ref _meterTwoNickname, value);
        }

        private string _meterTwoHost = string.Empty;
        /// <summary>
        /// Gets or sets the hostname or IP address for the second meter
        /// </summary>
        public string MeterTwoHost
        {
            get => _meterTwoHost;
            set => this.RaiseAndSetIfChanged(ref _meterTwoHost, value);
        }

        private string _meterTwoProject = string.Empty;
        /// <summary>
        /// Gets or sets the project/location name for the second meter
        /// </summary>
        public string MeterTwoProject
        {
            get => _meterTwoProject;
            set => this.RaiseAndSetIfChanged(ref _meterTwoProject, value);
        }

        public bool? Result { get; set; }
        public bool IsModal { get; set; }
        public Action? RequestClose { get; set; }

        private ReactiveCommand<Unit, Unit>? _cancelCommand;
        public ReactiveCommand<Unit, Unit> CancelCommand => _cancelCommand!;

        private ReactiveCommand<Unit, Unit>? _keepMeter1Command;
        public ReactiveCommand<Unit, Unit> KeepMeter1Command => _keepMeter1Command!;

        private ReactiveCommand<Unit, Unit>? _keepMeter2Command;
        public ReactiveCommand<Unit, Unit> KeepMeter2Command => _keepMeter2Command!;

        #endregion

        public DuplicateMeterDialogViewModel()
        {  
            _disposables = new CompositeDisposable();

            _initialization = InitializeAsync();
        }

        #region Initialization

        private async Task InitializeAsync()
        {
            // Yields once so the constructor returns before activation is wired up; the rest runs
            // as a continuation.
            await Task.Delay(0);

            Title = Resources.GIDS_WARNING;

            // Commands are created on each activation, so CancelCommand and the keep commands are
            // null until the view activates the dialog.
            this.WhenActivated(async (d) => await OnActivated(d));
        }

        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Each command is disposed with the activation scope, and a new one is made the
                // next time the view activates.
                _cancelCommand = ReactiveCommand.CreateFromObservable(OnCancel).DisposeWith(d);
                _keepMeter1Command = ReactiveCommand.CreateFromObservable(OnKeepMeter1).DisposeWith(d);
                _keepMeter2Command = ReactiveCommand.CreateFromObservable(OnKeepMeter2).DisposeWith(d);
                this.RaisePropertyChanged(nameof(CancelCommand));
                this.RaisePropertyChanged(nameof(KeepMeter1Command));
                this.RaisePropertyChanged(nameof(KeepMeter2Command));

                // Only KeepMeter1Command routes its exceptions to the shared unhandled-exception
                // interaction.
                _keepMeter1Command.ThrownExceptions.SelectMany(ex => SharedInteractions.UnhandledException.Handle(ex)).Subscribe();

                Disposable.Create(() => { })
                             .DisposeWith(d);
            }
            catch (Exception _ex)
            {
                // Any failure while building the commands is swallowed here, which leaves the
                // command properties null.
                var ex = _ex.Message;
            }

            return Task.CompletedTask;
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Cancel gives the same outcome as keeping meter 2: Result is false and the close request
        /// is raised.
        /// </summary>
        private IObservable<Unit> OnCancel()
        {
            Result = false;
            OnKeepMeter2();
            return Observable.Empty<Unit>();
        }

        /// <summary>
        /// RequestClose may be null when no host has attached a close handler; the result is still
        /// recorded.
        /// </summary>
        private IObservable<Unit> OnKeepMeter2()
        {
            Result = false;
            RequestClose?.Invoke();
            return Observable.Empty<Unit>();
        }

        private IObservable<Unit> OnKeepMeter1()
        {
            Result = true;
            RequestClose?.Invoke();
            return Observable.Empty<Unit>();
        }

        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        private bool _isDisposed;
        /// <summary>
        /// Guarded so a second Dispose call does not dispose the shared disposables again; the base
        /// class is always disposed, even if this part throws.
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
}
