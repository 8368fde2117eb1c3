/*
 * Holds the marine mammals settings dialog: a title, an event trigger level with pre- and
 * post-peak times (defaults 175, 50 and 250), and Okay and Cancel commands. The constructor marks
 * the dialog modal and starts InitializeAsync, which registers OnActivated. The commands are only
 * created when the view model is activated, so CancelCommand and OkayCommand return null before
 * that. Okay and Cancel record the choice both in Result and in the static
 * MarineMammalsProtection.CancelProcessing flag.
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
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Prevent throwing an exception when running on MacOS.")]
    public class MarineMammalsDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        #region Creation/Initialization

        private readonly Task _initialization;
        private CompositeDisposable? _disposables;

        public static Task<MarineMammalsDialogViewModel> FactoryCreateAsync()
        {
            var instance = new MarineMammalsDialogViewModel();
            return instance.FactoryInitializeAsync();
        }

        private async Task<MarineMammalsDialogViewModel> FactoryInitializeAsync()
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

        private string _title = Resources.GIDS_marineMammalsSettings;
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        /// <summary>
        /// Raises change notifications, so a binding sees the value set by either command.
        /// </summary>
        private bool? _result;
        public bool? Result
        {
            get => _result;
            set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        private int _eventTriggerLevel = 175;
        public int EventTriggerLevel
        {
            get => _eventTriggerLevel;
            set => this.RaiseAndSetIfChanged(ref _eventTriggerLevel, value);
        }

        private int _prePeakTime = 50;
        public int PrePeakTime
        {
            get => _prePeakTime;
            set => this.RaiseAndSetIfChanged(ref _prePeakTime, value);
        }

        private int _postPeakTime = 250;
        public int PostPeakTime
        {
            get => _postPeakTime;
            set => this.RaiseAndSetIfChanged(ref _postPeakTime, value);
        }

        /// <summary>
        /// Serves as the can-execute stream of OkayCommand; it is read only at the moment the
        /// command is created in OnActivated.
        /// </summary>
        private IObservable<bool> _okayEnabled;
        public IObservable<bool> OkayEnabled
        {
            get => _okayEnabled;
            set => this.RaiseAndSetIfChanged(ref _okayEnabled, value);
        }

        public bool IsModal { get; set; }

        private ReactiveCommand<Unit, Unit>? _cancelCommand;
        public ReactiveCommand<Unit, Unit> CancelCommand => _cancelCommand!;

        private ReactiveCommand<Unit, Unit>? _okayCommand;
        public ReactiveCommand<Unit, Unit> OkayCommand => _okayCommand!;

        #endregion

        public MarineMammalsDialogViewModel()
        {  
            // The dialog is modal by default; callers may still change IsModal afterwards.
            IsModal = true;

            _disposables = new CompositeDisposable();

            _initialization = InitializeAsync();
        }

        #region Initialization

        private async Task InitializeAsync()
        {
            // Task.Delay(0) returns an already completed task, so WhenActivated is registered
            // synchronously, before the constructor returns.
            await Task.Delay(0);

            this.WhenActivated(async (d) => await OnActivated(d));
        }

        private Task OnActivated(CompositeDisposable d)
        {
            // New commands are built on each activation, replacing any from earlier ones.
            // OkayEnabled is read at this moment, so an observable assigned later only takes
            // effect on the next activation.
            _cancelCommand = ReactiveCommand.Create(OnCancel);
            _okayCommand = ReactiveCommand.Create(OnOkay, OkayEnabled!);
            // The command properties are computed from fields without notifying, so these calls
            // tell bindings that read the earlier value to fetch the new commands.
            this.RaisePropertyChanged(nameof(CancelCommand));
            this.RaisePropertyChanged(nameof(OkayCommand));

            return Task.CompletedTask;
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Cancel sets Result to false and CancelProcessing to true; neither handler closes the
        /// dialog itself.
        /// </summary>
        private void OnCancel()
        {
            Result = false;
            MarineMammalsProtection.CancelProcessing = true;
        }

        /// <summary>
        /// Okay is the mirror case: Result becomes true and CancelProcessing is cleared, so an
        /// earlier cancellation stops applying.
        /// </summary>
        private void OnOkay()
        {
            Result = true;
            MarineMammalsProtection.CancelProcessing = false;
        }
        #endregion
    }
}
