/*
 * A modal dialog view model that asks the user which meter type a device in DFU bootloader mode
 * really is. The constructor stores the device panel, marks the dialog modal and runs
 * InitializeAsync, which fills the localized texts and registers an activation handler. Each time
 * the view activates, OnActivated builds the three commands, seeds the two radio flags from
 * SelectedDfuMeterType, and subscribes so that whichever flag turns true sets
 * SelectedDfuMeterType. Okay, Cancel and Close set Result and then call whatever callback was
 * assigned to RequestClose.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using System.Collections.Generic;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    public class DfuMeterTypeDialogViewModel : ReactiveObservableBase, IAsyncInitialization, ICustomDialogViewModel  
    {
        private readonly Task _initialization;
        private bool _isDisposed;

        private IDevicePanelViewModel _devPanelVm;
        private string _title;
        private string _unknownDfu;
        private string _selectType;
        /// <summary>
        /// Starts true so the M730 option is checked before any activation; OnActivated reseeds
        /// both flags from SelectedDfuMeterType.
        /// </summary>
        private bool _isM730Checked = true;
        private bool _isMx21Checked;
        private ICollection<SelectableItem> _dfuMeterTypes;
        /// <summary>
        /// Any value other than M821 at activation time leads OnActivated to check M730, and the
        /// M730 subscription then overwrites this field with M730.
        /// </summary>
        private MeterType _selectedDfuMeterType;
        private CompositeDisposable? _disposables;
        private int _activatedCount;

        #region Initialization

        public virtual Task Initialization
        {
            get { return _initialization; }
        }

        /// <summary>
        /// Nothing here awaits unfinished work, so the method completes synchronously and
        /// Initialization is already done when the constructor returns.
        /// </summary>
        private async Task InitializeAsync()
        {
            this.Title = Resources.GIDS_SelectDfuMeterType; // "Select DFU Meter Type" 
            this.UnknownDfu = Resources.GIDS_UnknownMeterInDfuMode; // "An unknown meter type is connected and in DFU Bootloader mode. To re-establish connectivity, you must flash the device to a known operating mode before attempting to connect."
            this.SelectType = Resources.GIDS_SelectCorrectMeterType; // "Select the correct meter type below for proper device selection"

            // ReactiveUI runs this handler on each activation and disposes d on deactivation;
            // OnActivated returns a completed task, so every subscription is added to d before the
            // handler returns.
            this.WhenActivated(async d => await OnActivated(d));

            await Task.CompletedTask;
        }

        #endregion Initialization

        #region Constructors and Destructor

        public DfuMeterTypeDialogViewModel(IDevicePanelViewModel devPanel)
        {
            _disposables = new CompositeDisposable();

            _devPanelVm = devPanel;

            this.IsModal = true;
            // Started last so that IsModal and the panel reference are already set when
            // initialization runs.
            _initialization = InitializeAsync();
        }

        #endregion Constructors and Destructor

        #region ReactiveCommands

        /// <summary>
        /// These are public fields assigned only in OnActivated, so they stay null until the view
        /// first activates and are replaced by new instances on every later activation.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CancelCommand;
        public ReactiveCommand<Unit, Unit> CloseCommand;
        public ReactiveCommand<Unit, Unit> OkayCommand;

        #endregion ReactiveCommands

        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                CancelCommand = ReactiveCommand.CreateFromObservable(OnCancel);
                CloseCommand = ReactiveCommand.CreateFromObservable(OnClose);
                OkayCommand = ReactiveCommand.CreateFromObservable(OnOkay);

                // If we are showing this dialog by its MeterType, then the radio will start initialized to that type.
                if (this.SelectedDfuMeterType == MeterType.M821)
                {
                    this.IsMx21Checked = true;
                    this.IsM730Checked = false;
                }
                else
                {
                    this.IsM730Checked = true;
                    this.IsMx21Checked = false;
                }

                // WhenAnyValue emits the current value on subscription, so the flag seeded above
                // immediately writes SelectedDfuMeterType. Only true values pass, so unchecking a
                // radio never changes the selection. This code does not clear the other flag; the
                // most recently checked radio wins.
                this.WhenAnyValue(x => x.IsM730Checked)
                    .Where(y => y == true)
                    .Subscribe(y => this.SelectedDfuMeterType = MeterType.M730)
                    .DisposeWith(d);
                this.WhenAnyValue(x => x.IsMx21Checked)
                    .Where(y => y == true)
                    .Subscribe(y => this.SelectedDfuMeterType = MeterType.M821)
                    .DisposeWith(d);

                // Registers a no-op action that runs when the activation scope is disposed.
                Disposable
                    .Create(() => { })
                    .DisposeWith(d);
            }
            catch (Exception x) { var errMessage = x.ToFullExceptionString(); }

            return Task.CompletedTask;
        }

        #region Properties

        /// <summary>
        /// Gets or sets a flag indicating if this object instance is disposed.
        /// </summary>
        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        public IDevicePanelViewModel DevPanelVm
        {
            get => _devPanelVm;
            set => this.RaiseAndSetIfChanged(ref _devPanelVm , value);
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string UnknownDfu
        {
            get => _unknownDfu;
            set => this.RaiseAndSetIfChanged(ref _unknownDfu, value);
        }

        public string SelectType
        {
            get => _selectType;
            set => this.RaiseAndSetIfChanged(ref _selectType, value);
        }

        public bool IsM730Checked
        {
            get => _isM730Checked;
            set => this.RaiseAndSetIfChanged(ref _isM730Checked, value);
        }

        public bool IsMx21Checked
        {
            get => _isMx21Checked;
            set => this.RaiseAndSetIfChanged(ref _isMx21Checked, value);
        }

        public ICollection<SelectableItem> DfuMeterTypes
        {
            get => _dfuMeterTypes;
            set => this.RaiseAndSetIfChanged(ref _dfuMeterTypes, value);
        }

        public MeterType SelectedDfuMeterType
        {
            get => _selectedDfuMeterType;
            set => this.RaiseAndSetIfChanged(ref _selectedDfuMeterType, value);
        }

        #endregion Properties

        #region ICustomDialogViewModel Implementation

        /// <summary>
        /// Stays null until one of the commands runs; only OnOkay sets it to true.
        /// </summary>
        public bool? Result { get; set; }

        public bool IsModal { get; set; }

        public Action? RequestClose { get; set; }

        #endregion ICustomDialogViewModel Implementation

        #region Dispose

        /// <summary>
        /// The _isDisposed guard makes repeated calls harmless. Subscriptions are released only
        /// when disposing is true, and the finally block calls the base Dispose even if that
        /// release throws.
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
                    this.IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion Dispose

        /// <summary>
        /// Sets Result to false and then delegates to OnClose, which sets false again and requests
        /// the close.
        /// </summary>
        public IObservable<Unit> OnCancel()
        {
            this.Result = false;

            return this.OnClose();
        }

        /// <summary>
        /// Observable.Empty completes without emitting, so executing CloseCommand or CancelCommand
        /// yields no Unit, whereas OnOkay emits exactly one.
        /// </summary>
        public IObservable<Unit> OnClose()
        {
            this.Result = false;

            this.RequestClose?.Invoke();

            return Observable.Empty(Unit.Default);
        }

        public IObservable<Unit> OnOkay()
        {
            this.Result = true;

            this.RequestClose?.Invoke();

            return Observable.Return(Unit.Default);
        }
    }
}
