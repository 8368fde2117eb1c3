/*
 * A dialog view model that mirrors a meter view model's update progress (message, percent bar and
 * speed) onto its own read-only properties on the UI thread, and closes itself a few seconds after
 * progress reaches 100. The constructor wires the three mirrored properties, then starts
 * InitializeAsync, which sets the title and registers the activation handler. FactoryCreateAsync
 * awaits that work before handing out the instance. Each activation creates the close command and
 * a completion watch, both tied to that activation's disposables. The constructor's subscriptions
 * live in a shared CompositeDisposable that Dispose releases once.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using System.Threading.Tasks;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using NodaTime.Extensions;
using ReactiveUI;
using System.Reactive.Concurrency;

#nullable enable
namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    public class UpdateProgressDialogViewModel : BrireTo.SDK.LorvaDex.MVVM.ReactiveObservableBase, ICustomDialogViewModel
    {
        private readonly Task _initialization;
        private IMeterViewModel? _meterVM;
        private string? _title;

        private readonly ObservableAsPropertyHelper<string?>? _updateProgressMessage;


        private readonly ObservableAsPropertyHelper<int>? _updateProgressBar;

        private readonly ObservableAsPropertyHelper<double>? _updateProgressSpeed;

        private CompositeDisposable? _disposables;
        private int _activatedCount = 0;
        private ReactiveCommand<Unit, Unit>? _closeCommand;
        private bool _isDisposed;

        /// <summary>
        /// Builds the view model and returns it only after its Initialization task completes, so
        /// callers get an instance whose title and activation hook are already in place.
        /// </summary>
        public static Task<UpdateProgressDialogViewModel> FactoryCreateAsync(IMeterViewModel model)
        {
            var vm = new UpdateProgressDialogViewModel(model);
            return vm.FactoryInitializeAsync();
        }

        private async Task<UpdateProgressDialogViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        public virtual Task Initialization => _initialization;
        /// <summary>
        /// Awaiting Task.Delay(0) continues synchronously, so the title and the WhenActivated
        /// registration are set before the constructor returns.
        /// </summary>
        private async Task InitializeAsync()
        {
            await Task.Delay(0);
            Title = Resources.GIDS_spartanUpgradeStatus;
            this.WhenActivated(async d => await OnActivated(d));
        }


        public UpdateProgressDialogViewModel() : this(null)
        {
        }

        /// <summary>
        /// A null meter is accepted. The mirrored properties follow the path through MeterVM, so
        /// assigning a different MeterVM later points them at the new meter's values.
        /// </summary>
        public UpdateProgressDialogViewModel(IMeterViewModel? mvm)
        {
            MeterVM = mvm;
            _disposables = new CompositeDisposable();

            // Passing the main-thread scheduler to ToProperty delivers UpdateProgressMessage
            // changes on the UI thread even when the meter raises them on another thread.
            _updateProgressMessage = this
                .WhenAnyValue(
                    x => x.MeterVM.UpdateProgressMessage
                )
                .Select(y => y)
                .Do(y =>
                {
                })
                .ToProperty(this, x => x.UpdateProgressMessage, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);


            _updateProgressBar = this
                .WhenAnyValue(
                    x => x.MeterVM.UpdateProgressBar                    
                )
                .Select(y => y)
                .Do(y =>
                {
                })
                .ToProperty(this, x => x.UpdateProgressBar, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);



            _updateProgressSpeed = this
                .WhenAnyValue(
                    x => x.MeterVM.UpdateProgressSpeed
                )
                .Select(y => y)
                .ToProperty(this, x => x.UpdateProgressSpeed, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);




            // Started after the three helpers are assigned, so activation never runs against
            // unassigned progress properties.
            _initialization = InitializeAsync();
        }


        private Task OnActivated(CompositeDisposable d)
        {
            bool isBlip = (MeterVM?.Model?.ModelKey == "831 0001065");

            try
            {
                // A new command is created on each activation and added to d, so it is disposed on
                // deactivation and replaced on the next activation. Raising CloseCommand lets
                // bound views pick up the new instance.
                _closeCommand = ReactiveCommand.CreateFromObservable(OnClose).DisposeWith(d);
                this.RaisePropertyChanged(nameof(CloseCommand));

                // Every bar value of at least 100 produces a signal, and each signal invokes
                // RequestClose on the UI thread 3000 ms later. For example, the sequence 99, 100
                // closes once, about 3 s after 100 arrives.
                this.WhenAnyValue(vm => vm.MeterVM.UpdateProgressBar)
                    .Select(y => (y >= 100) ? true : false)
                    .Where(z => z)
                    .Delay(TimeSpan.FromMilliseconds(3000))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((bool _) =>
                    {
                        RequestClose?.Invoke();
                    })
                    .DisposeWith(d);


                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }
            catch (Exception ex)
            {
                var cm = ex.Message;
            }
            return Task.CompletedTask;
        }

        public IMeterViewModel? MeterVM
        {
            get => _meterVM;
            set
            {
                this.RaiseAndSetIfChanged(ref _meterVM, value);
            }
        }

        public string? Title
        {
            get => _title;
            set
            {
                this.RaiseAndSetIfChanged(ref _title, value);
            }
        }


        public string? UpdateProgressMessage => _updateProgressMessage?.Value;
        /// <summary>
        /// Reads the value of the helper assigned in the constructor. It holds 0 until the meter
        /// supplies a value.
        /// </summary>
        public int UpdateProgressBar => _updateProgressBar!.Value;
        public double UpdateProgressSpeed => _updateProgressSpeed!.Value;

        public bool? Result { get; set; } = null;

        public bool IsModal { get; set; } = false;

        /// <summary>
        /// Gets or sets the action to execute when a view should close, if applicable.
        /// </summary>
        public Action? RequestClose { get; set; }

        /// <summary>
        /// Holds null until the first activation creates the command.
        /// </summary>
        public ReactiveCommand<Unit, Unit>? CloseCommand => _closeCommand!;

        /// <summary>
        /// Invokes the close callback synchronously and returns an empty observable, so executing
        /// the command completes at once without producing a value.
        /// </summary>
        private IObservable<Unit> OnClose()
        {
            RequestClose?.Invoke();
            return Observable.Empty<Unit>();
        }

        public bool IsDisposed
        {
            get => _isDisposed;
            set
            {
                this.RaiseAndSetIfChanged(ref _isDisposed, value);
            }
        }


        /// <summary>
        /// The _isDisposed check lets the constructor's subscriptions be released at most once,
        /// while the finally block still calls the base class on every call. Activation
        /// subscriptions are not held here; they end with their activation.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // check if already disposed
                if (!_isDisposed)
                {
                    // if this is a dispose call dispose on all state you
                    // hold, and take yourself off the Finalization queue.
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
                // tell the base class to finish up
                base.Dispose(disposing);
            }
        }
    }
}
