/*
 * Drives a dialog that lets the user pick a firmware, options or IntEt file for one meter, checks
 * the file, asks for confirmations and then uploads it or hands it to the other selected meters
 * through messages. The constructor builds read-only derived properties and then runs
 * InitializeAsync, which sets defaults and registers OnActivated. Each view activation recreates
 * the commands and interactions and wires the pipelines that react to the chosen file. Selecting a
 * file sets UpdateFilePath, which triggers ValidateVersionAndDirection. Its result sets
 * ValidUpdateFile and InvalidDirection, and those two drive UpdateEnabled and CanUpdateMeter.
 * OnMeterUpdate then either starts the meter upload or broadcasts a multi-select update, and
 * closes the dialog one second later.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    /// <summary>
    /// Dialog view model whose commands and interactions are null until the view is activated, so
    /// bindings get real instances only after OnActivated raises PropertyChanged for them.
    /// </summary>
    public class UpdateMeterDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        #region Initialization and Factory
        /// <summary>
        /// Task started at the end of the constructor; FactoryInitializeAsync awaits it before
        /// handing the instance out.
        /// </summary>
        private readonly Task _initialization;
        private bool _isDisposed;
        private readonly ObservableAsPropertyHelper<string> _updateHeader;
        private readonly ObservableAsPropertyHelper<string> _updateFileName;
        private readonly ObservableAsPropertyHelper<bool> _showAllFilesDownloaded;
        private readonly ObservableAsPropertyHelper<bool> _fromToVersionVisible;
        private readonly ObservableAsPropertyHelper<bool> _showOptionsCheckbox;
        private readonly ObservableAsPropertyHelper<bool> _showIntEtCheckbox;
        private readonly ObservableAsPropertyHelper<bool> _showUpdateAllCheckbox;
        private readonly ObservableAsPropertyHelper<bool> _updateEnabled;
        private IMeterViewModel _meterVm;
        private string _title;
        private bool _isOptionsChecked;
        private bool _isIntEtChecked;
        private bool _isUpdateAllChecked;
        private readonly ObservableAsPropertyHelper<string> _updateMeterButtonContent;
        private string _fromToVersionString;
        private string _lastUpdateFilePath;
        private string _updateFilePath;
        private bool _validUpdateFile;
        private bool _invalidDirection;
        private bool _allowAgencyUpdate;
        /// <summary>
        /// Holds an observable of bool rather than a bool, because UpdateMeterCommand switches to
        /// whatever observable is current here. A null value is treated as false.
        /// </summary>
        private IObservable<bool> _canUpdateMeter;
        private CompositeDisposable _disposables;
        /// <summary>
        /// Token source for a single-meter upload. It is taken from MeterVm.UpdateCts when present,
        /// so cancelling it here cancels the meter's own upload. OnCancelUpload sets it to null
        /// after cancelling, and Dispose disposes it.
        /// </summary>
        private CancellationTokenSource _ctsUpload;
        private int _activatedCount;
        private readonly IPersistenceManager _persistenceManager;
        /// <summary>
        /// Persisted "update all" choice, read once in the constructor. OnFirmwareChecked restores
        /// IsUpdateAllChecked from it, and OnMeterUpdate writes the current choice back only when
        /// an update proceeds.
        /// </summary>
        private bool _updateAllPreference;
        private ReactiveCommand<Unit, Unit> _validateAfterActivatedCommand;
        private ReactiveCommand<Unit, Unit> _firmwareCheckedCommand;
        private ReactiveCommand<Unit, Unit> _optionsCheckedCommand;
        private ReactiveCommand<Unit, Unit> _intEtCheckedCommand;
        private ReactiveCommand<Unit, Unit> _chooseUpdateFileCommand;
        private ReactiveCommand<Unit, Unit> _updateAllCheckedCommand;
        private ReactiveCommand<Unit, Unit> _updateMeterCommand;
        private ReactiveCommand<Unit, Unit> _cancelUploadCommand;
        private ReactiveCommand<Unit, Unit> _closeCommand;
        private Interaction<string, bool> _confirmUpdateDirection;
        private Interaction<string, bool> _confirmUpdateStopsMeter;
        private Interaction<string, bool> _confirmUpdateDfuMeter;
        private Interaction<string, bool> _confirmAgencyUpdate;

        /// <summary>
        /// Creates and initializes an instance. Constructors do not allow async calls.
        /// </summary>
        /// <returns></returns>
        public static async Task<UpdateMeterDialogViewModel> FactoryCreateAsync(IMeterViewModel model, IPersistenceManager persistenceManager)
        {
            // The constructor already starts initialization; awaiting here ensures callers get an
            // instance whose defaults and activation hook are in place.
            var instance = new UpdateMeterDialogViewModel(model, persistenceManager);
            return await instance.FactoryInitializeAsync();
        }

        /// <summary>
        /// Factory initialization for post constructor use.
        /// </summary>
        private async Task<UpdateMeterDialogViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }
        /// <summary>
        /// Virtual so a derived type can expose a different initialization task to
        /// FactoryInitializeAsync.
        /// </summary>
        public virtual Task Initialization => _initialization;
        private async Task InitializeAsync()
        {
            // Task.Delay(0) returns an already completed task, so this await does not yield. The
            // assignments below therefore run synchronously during the constructor call.
            await Task.Delay(0);
            Title = Resources.GIDS_upgradeFirmwareFileMenuItem;
            IsFirmwareChecked = true;
            IsOptionsChecked = false;
            IsIntEtChecked = false;
            // Both checkboxes start visible. OnUpdateAllChecked hides them when "update all" is on
            // for a multi-select meter.
            CanShowOptionsUpdate = true;
            CanShowIntEtUpdate = true;
            // The CompositeDisposable passed here is disposed on deactivation, so everything
            // OnActivated registers with it lives for a single activation and is rebuilt on the
            // next one.
            this.WhenActivated((CompositeDisposable d) =>
            {
                OnActivated(d);
            });
        }

        /// <summary>
        /// Passes nulls, so the persistence manager falls back to the Ioc container and MeterVm
        /// stays null until it is assigned.
        /// </summary>
        [Obsolete("Use FactoryCreateAsync to create an instance of UpdateMeterDialogViewModel")]
        public UpdateMeterDialogViewModel() : this(null, null) { }

        #endregion Initialization and Factory

        #region Create and Destroy

        /// <summary>
        /// Remembered path for each update type. SaveLastUpdateFilePath writes it when the type
        /// changes, and the matching On*Checked handler restores it into UpdateFilePath.
        /// </summary>
        public string LastFirmwareFilePath { get; set; } = string.Empty;
        public string LastOptionsFilePath { get; set; } = string.Empty;
        public string LastIntEtFilePath { get; set; } = string.Empty;

        public UpdateMeterDialogViewModel(IMeterViewModel mvm, IPersistenceManager persistenceManager)
        {
            _persistenceManager = persistenceManager ?? Ioc.Default.GetService<IPersistenceManager>();
            _updateAllPreference = _persistenceManager?.Get<bool>("Options", "UpdateAllSelected", true) ?? true;
            IsUpdateAllChecked = _updateAllPreference;
            MeterVm = mvm;
            _disposables = new CompositeDisposable();

            // deferSubscription means the pipeline subscribes only when Value is first read. Until
            // then UpdateHeader shows the given initial text.
            _updateHeader = this.WhenAnyValue(x => x.MeterVm)
                .Select(y => Resources.GIDS_Upgrading + " " + y.Model.ModelKey)
                .ToProperty(this, x => x.UpdateHeader, Resources.GIDS_uploadFirmwareOptions, deferSubscription: true).DisposeWith(_disposables);

            // The file name appears only after validation succeeds. For example, ValidUpdateFile
            // true with path "C:\fw\meter.bin" yields "meter.bin", while any invalid state yields
            // an empty string.
            _updateFileName = this.WhenAnyValue(x => x.ValidUpdateFile, x => x.UpdateFilePath, 
                    (y, file) => y ? Path.GetFileName(file) : string.Empty)
                .Select(y => y)
                .ToProperty(this, x => x.UpdateFileName, string.Empty, deferSubscription: true).DisposeWith(_disposables);

            // Evaluating ShowHideAllFilesDownloaded also writes MeterVm.AllFilesDownloaded, so
            // reading this property has a side effect on the meter. LastUpdateType is a plain
            // auto-property that raises no notification itself.
            _showAllFilesDownloaded = this.WhenAnyValue(x => x.LastUpdateType)
                .Select(y => ShowHideAllFilesDownloaded(y))
                .ToProperty(this, x => x.ShowAllFilesDownloaded, deferSubscription: true).DisposeWith(_disposables);

            _fromToVersionVisible = this.WhenAnyValue(x => x.LastUpdateType)
                .Select(y => y == UpdateType.Firmware)
                .ToProperty(this, x => x.FromToVersionVisible, deferSubscription: true).DisposeWith(_disposables);

            _showOptionsCheckbox = this.WhenAnyValue(x => x.CanDoOptionsUpdate, x => x.CanShowOptionsUpdate,
                (a, b) => a & b).ToProperty(this, x => x.ShowOptionsCheckbox, deferSubscription: true).DisposeWith(_disposables);

            _showIntEtCheckbox = this.WhenAnyValue(x => x.CanDoIntEtUpdate, x => x.CanShowIntEtUpdate,
                (a, b) => a & b).ToProperty(this, x => x.ShowIntEtCheckbox, deferSubscription: true).DisposeWith(_disposables);

            // The "update all" checkbox appears only for meters implementing
            // IMultiSelectFirmwareUpdate, and only while firmware is the selected type.
            _showUpdateAllCheckbox = this.WhenAnyValue(x => x.MeterVm, x => x.IsFirmwareChecked,
                    (vm, check) => vm is IMultiSelectFirmwareUpdate && check)
                .ToProperty(this, x => x.ShowUpdateAllCheckbox, deferSubscription: true).DisposeWith(_disposables);

            // The lambda ignores the tuple and re-reads the properties, with this precedence:
            // multi-select firmware first, then options, then IntEt. For example, with firmware,
            // "update all" and a multi-select meter, the resource text is title-cased and "All"
            // becomes "ALL". IntEt and the default case both give the firmware upload text.
            _updateMeterButtonContent = this.WhenAnyValue(
                    x => x.IsFirmwareChecked,
                    x => x.IsOptionsChecked,
                    x => x.IsIntEtChecked,
                    x => x.IsUpdateAllChecked)
                .Select((y) =>
                    {
                        string content = Resources.GIDS_uploadFirmware;
                        if (IsFirmwareChecked && IsUpdateAllChecked && MeterVm is IMultiSelectFirmwareUpdate)
                        {
                            content = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Resources.GIDS_UpdateAllSelectedMeters)
                                .Replace("All", "ALL");
                        }
                        else if (IsOptionsChecked)
                        {
                            content = Resources.GIDS_uploadOptions;
                        }
                        else if (IsIntEtChecked)
                        {
                            content = Resources.GIDS_uploadFirmware;
                        }
                        return content;
                    })
                .ToProperty(this, x => x.UpdateMeterButtonContent, deferSubscription: true).DisposeWith(_disposables);

            // Not deferred, so it subscribes at once. The button is enabled only when the file is
            // valid and the direction was not rejected: valid true and invalid false gives true,
            // and any other pair gives false.
            _updateEnabled = this.WhenAnyValue(x => x.ValidUpdateFile, x => x.InvalidDirection)
                .Select(y => y.Item1 && !y.Item2)
                .ToProperty(this, nameof(this.UpdateEnabled)).DisposeWith(_disposables);

            // Started last so that every derived-property helper exists before InitializeAsync
            // assigns the properties they observe.
            _initialization = InitializeAsync();
        }

        private Task OnActivated(CompositeDisposable d)
        {
            _ = MeterVm?.ShowDebug;
            try
            {
                // Uses MeterVm's own can-execute observables, so MeterVm must be set before
                // activation. A null MeterVm throws here and the catch below ends the wiring
                // early.
                _firmwareCheckedCommand = ReactiveCommand.CreateFromObservable(OnFirmwareChecked, MeterVm.CanUpdateFirmware).DisposeWith(d);
                _optionsCheckedCommand = ReactiveCommand.CreateFromObservable(OnOptionsChecked, MeterVm.CanUpdateOptions).DisposeWith(d);
                _intEtCheckedCommand = ReactiveCommand.CreateFromObservable(OnIntEtChecked, MeterVm.CanUpdateIntEt).DisposeWith(d);
                _updateAllCheckedCommand = ReactiveCommand.CreateFromObservable(OnUpdateAllChecked).DisposeWith(d);
                // Switch follows the most recent observable assigned to CanUpdateMeter and drops
                // the earlier one, so enabling tracks the latest validation result.
                _updateMeterCommand = ReactiveCommand.CreateFromObservable(OnMeterUpdate,
                    this.WhenAnyValue(x => x.CanUpdateMeter).Select(o => o ?? Observable.Return(false)).Switch()).DisposeWith(d);
                _chooseUpdateFileCommand = ReactiveCommand.CreateFromObservable(OnChooseUpdateFile).DisposeWith(d);
                _validateAfterActivatedCommand = ReactiveCommand.CreateFromObservable(OnValidateAfterActivated).DisposeWith(d);
                _cancelUploadCommand = ReactiveCommand.CreateFromObservable(OnCancelUpload).DisposeWith(d);
                _closeCommand = ReactiveCommand.CreateFromObservable(OnClose).DisposeWith(d);
                // The commands are new objects on every activation, so each property name is
                // raised for bindings to pick up the replacements.
                foreach (var name in new[] { nameof(FirmwareCheckedCommand), nameof(OptionsCheckedCommand), nameof(IntEtCheckedCommand),
                    nameof(UpdateAllCheckedCommand), nameof(UpdateMeterCommand), nameof(ChooseUpdateFileCommand),
                    nameof(ValidateAfterActivatedCommand), nameof(CancelUploadCommand), nameof(CloseCommand) })
                    this.RaisePropertyChanged(name);

                // The interactions are also replaced on each activation. A view handler must
                // register on the instances present after activation, because handlers on earlier
                // instances do not receive later requests.
                _confirmUpdateDirection = new Interaction<string, bool>();
                _confirmUpdateStopsMeter = new Interaction<string, bool>();
                _confirmUpdateDfuMeter = new Interaction<string, bool>();
                _confirmAgencyUpdate = new Interaction<string, bool>();

                // track whether the meter can be updated from the file validity
                this.WhenAnyValue(x => x.ValidUpdateFile)
                    .Select(z => Observable.Return(z))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((z) => { CanUpdateMeter = z; })
                    .DisposeWith(d);

                // run validation on selected file change
                this.WhenAnyValue(x => x.UpdateFilePath)
                    .Where(y => !string.IsNullOrEmpty(y))
                    .DistinctUntilChanged()
                    .Select(y => Observable.StartAsync(async () => await ValidateVersionAndDirection(y)))
                    .Concat()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((result) =>
                    {
                        // DistinctUntilChanged means reselecting the same path does not
                        // revalidate. Concat runs validations one after another in selection
                        // order, because each one may wait for a user confirmation.
                        ValidUpdateFile = result.Summary;
                        // ValidateVersionAndDirection starts from Rejected and changes it only for
                        // firmware or options. For IntEt, an existing file gives Summary true and
                        // Update Rejected, so InvalidDirection becomes true and UpdateEnabled is
                        // false.
                        InvalidDirection = UpdateDirection.Rejected == result.Update;
                        if (!InvalidDirection && ValidUpdateFile && IsUpdateAllChecked)
                        {
                            // The cast yields null only when MeterVm is null, and in that case the
                            // Id becomes 0. The Key and Version entries likewise tolerate a null
                            // model.
                            JObject message = new()
                            {
                                { "Id", ((IHasFiles)MeterVm)?.Id ?? 0 },
                                { "Key", MeterVm?.Model?.ModelKey ?? string.Empty },
                                { "FilePath", UpdateFilePath },
                                { "Version", MeterVm?.Model?.FirmwareVersion }
                            };
                            WeakReferenceMessenger.Default.Send(new MessagePayload("MultiSelectFirmwareFileChange", message));
                        }
                    })
                    .DisposeWith(d);

                // mark the update available when all files are downloaded and the file is valid
                this.WhenAnyValue(x => x.MeterVm.AllFilesDownloaded, x => x.ValidUpdateFile, (all, valid) => all && valid)
                    .Subscribe(y => MeterVm.MeterUpdateAvailable = y)
                    .DisposeWith(d);

                // invoke update all when the check changes
                this.WhenAnyValue(x => x.IsUpdateAllChecked)
                    .DistinctUntilChanged()
                    .Select(_ => Unit.Default)
                    .InvokeCommand(UpdateAllCheckedCommand)
                    .DisposeWith(d);

                // ReactiveCommand.Execute runs only when subscribed, so the empty Subscribe is
                // what applies the current "update all" state once at activation.
                UpdateAllCheckedCommand.Execute().Subscribe().DisposeWith(d);

                Disposable.Create(() => { }).DisposeWith(d);
            }
            catch (Exception ex)
            {
                // The exception is passed to ToFullExceptionString and not rethrown. Activation
                // continues with whatever was created before the failure, and the later fields
                // stay as they were.
                ex.ToFullExceptionString(int.MaxValue);
            }

            return Task.CompletedTask;
        }

        #endregion Create and Destroy

        #region Bindable Properties

        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }
        /// <summary>
        /// The null-conditional access yields null if the helper is absent.
        /// </summary>
        public string UpdateHeader => _updateHeader?.Value;
        public string UpdateFileName => _updateFileName?.Value;
        public bool ShowAllFilesDownloaded => _showAllFilesDownloaded.Value;
        public bool FromToVersionVisible => _fromToVersionVisible.Value;
        public bool ShowOptionsCheckbox => _showOptionsCheckbox.Value;
        public bool ShowIntEtCheckbox => _showIntEtCheckbox.Value;
        public bool ShowUpdateAllCheckbox => _showUpdateAllCheckbox.Value;
        public bool UpdateEnabled => _updateEnabled.Value;
        public IMeterViewModel MeterVm
        {
            get => _meterVm;
            set => this.RaiseAndSetIfChanged(ref _meterVm, value);
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }
        /// <summary>
        /// Firmware is the initial update type, matching the default branch of
        /// OnValidateAfterActivated.
        /// </summary>
        private bool _isFirmwareChecked = true;
        public bool IsFirmwareChecked
        {
            get => _isFirmwareChecked;
            set => this.RaiseAndSetIfChanged(ref _isFirmwareChecked, value);
        }
        public bool IsOptionsChecked
        {
            get => _isOptionsChecked;
            set => this.RaiseAndSetIfChanged(ref _isOptionsChecked, value);
        }
        public bool IsIntEtChecked
        {
            get => _isIntEtChecked;
            set => this.RaiseAndSetIfChanged(ref _isIntEtChecked, value);
        }
        public bool IsUpdateAllChecked
        {
            get => _isUpdateAllChecked;
            set => this.RaiseAndSetIfChanged(ref _isUpdateAllChecked, value);
        }
        private string _chooseFileButtonContent = Resources.GIDS_chooseFile;
        public string ChooseFileButtonContent
        {
            get => _chooseFileButtonContent;
            set => this.RaiseAndSetIfChanged(ref _chooseFileButtonContent, value);
        }

        public string UpdateMeterButtonContent => _updateMeterButtonContent.Value;

        public string FromToVersionString
        {
            get => _fromToVersionString;
            set => this.RaiseAndSetIfChanged(ref _fromToVersionString, value);
        }

        public string LastUpdateFilePath
        {
            get => _lastUpdateFilePath;
            set => this.RaiseAndSetIfChanged(ref _lastUpdateFilePath, value);
        }
        public string UpdateFilePath
        {
            get => _updateFilePath;
            set => this.RaiseAndSetIfChanged(ref _updateFilePath, value);
        }
        public bool ValidUpdateFile
        {
            get => _validUpdateFile;
            set => this.RaiseAndSetIfChanged(ref _validUpdateFile, value);
        }
        public bool InvalidDirection
        {
            get => _invalidDirection;
            set => this.RaiseAndSetIfChanged(ref _invalidDirection, value);
        }

        private bool _canShowFirmwareUpdate = true;
        public bool CanShowFirmwareUpdate
        {
            get => _canShowFirmwareUpdate;
            set => this.RaiseAndSetIfChanged(ref _canShowFirmwareUpdate, value);
        }

        private bool _canShowOptionsUpdate = true;
        public bool CanShowOptionsUpdate
        {
            get => _canShowOptionsUpdate;
            set => this.RaiseAndSetIfChanged(ref _canShowOptionsUpdate, value);
        }

        private bool _canShowIntEtUpdate = true;
        public bool CanShowIntEtUpdate
        {
            get => _canShowIntEtUpdate;
            set => this.RaiseAndSetIfChanged(ref _canShowIntEtUpdate, value);
        }

        private bool _canDoFirmwareUpdate = true;
        public bool CanDoFirmwareUpdate
        {
            get => _canDoFirmwareUpdate;
            set => this.RaiseAndSetIfChanged(ref _canDoFirmwareUpdate, value);
        }

        private bool _canDoOptionsUpdate = true;
        public bool CanDoOptionsUpdate
        {
            get => _canDoOptionsUpdate;
            set => this.RaiseAndSetIfChanged(ref _canDoOptionsUpdate, value);
        }

        private bool _canDoIntEtUpdate = true;
        public bool CanDoIntEtUpdate
        {
            get => _canDoIntEtUpdate;
            set => this.RaiseAndSetIfChanged(ref _canDoIntEtUpdate, value);
        }

        public bool AllowAgencyUpdate
        {
            get => _allowAgencyUpdate;
            set => this.RaiseAndSetIfChanged(ref _allowAgencyUpdate, value);
        }

        private bool _isAnyAgencyApprovedSelected = true;
        public bool IsAnyAgencyApprovedSelected
        {
            get => _isAnyAgencyApprovedSelected;
            set => this.RaiseAndSetIfChanged(ref _isAnyAgencyApprovedSelected, value);
        }

        private string _updateNotice = string.Empty;
        public string UpdateNotice
        {
            get => _updateNotice;
            set => this.RaiseAndSetIfChanged(ref _updateNotice, value);
        }

        /// <summary>
        /// Replaced with Observable.Return of the latest ValidUpdateFile value on the main thread
        /// whenever that value changes during activation.
        /// </summary>
        public virtual IObservable<bool> CanUpdateMeter
        {
            get => _canUpdateMeter;
            set => this.RaiseAndSetIfChanged(ref _canUpdateMeter, value);
        }

        /// <summary>
        /// The properties from here through IsViewActivated raise no change notification, so
        /// bindings see them only when read.
        /// </summary>
        public bool? Result { get; set; }
        public bool IsModal { get; set; }
        /// <summary>
        /// Once set, CancelUploadCleanup does nothing more. OnClose sets it too, so a cleanup after
        /// closing is skipped.
        /// </summary>
        public bool IsCancelHandled { get; set; }
        public Action RequestClose { get; set; }
        /// <summary>
        /// Chooses which remembered path is saved, which file filter is offered and which device
        /// file type is sent to the update.
        /// </summary>
        public UpdateType LastUpdateType { get; set; }
        public bool UpdateSuccess { get; set; }
        /// <summary>
        /// Read by ShowConfirmAgencyUpdate; when false, no agency prompt is raised and the answer
        /// is false.
        /// </summary>
        public bool IsViewActivated { get; set; }

        public ReactiveCommand<Unit, Unit> ValidateAfterActivatedCommand => _validateAfterActivatedCommand;
        public ReactiveCommand<Unit, Unit> FirmwareCheckedCommand => _firmwareCheckedCommand;
        public ReactiveCommand<Unit, Unit> OptionsCheckedCommand => _optionsCheckedCommand;
        public ReactiveCommand<Unit, Unit> IntEtCheckedCommand => _intEtCheckedCommand;
        public ReactiveCommand<Unit, Unit> ChooseUpdateFileCommand => _chooseUpdateFileCommand;
        public ReactiveCommand<Unit, Unit> UpdateAllCheckedCommand => _updateAllCheckedCommand;
        public ReactiveCommand<Unit, Unit> UpdateMeterCommand => _updateMeterCommand;
        public ReactiveCommand<Unit, Unit> CancelUploadCommand => _cancelUploadCommand;
        public ReactiveCommand<Unit, Unit> CloseCommand => _closeCommand;

        public Interaction<string, bool> ConfirmUpdateDirection => _confirmUpdateDirection;
        public Interaction<string, bool> ConfirmUpdateStopsMeter => _confirmUpdateStopsMeter;
        public Interaction<string, bool> ConfirmUpdateDfuMeter => _confirmUpdateDfuMeter;
        public Interaction<string, bool> ConfirmAgencyUpdate => _confirmAgencyUpdate;

        /// <summary>
        /// Runs its body only once per dialog. It clears the global upgrading flag, hides the
        /// meter's update panel and asks listeners to restore the multi-select column.
        /// </summary>
        public void CancelUploadCleanup()
        {
            if (!IsCancelHandled)
            {
                IsCancelHandled = true;
                LDStateFlags.IsAnyMeterUpgrading = false;
                MeterVm.IsUpdateInProgress = false;
                MeterVm.IsUpdatePanelVisible = false;
                ResetMultiSelectColumn();
            }
        }
        #endregion Bindable Properties

        #region Commands

        /// <summary>
        /// Reapplies the type that was last used within this view model's lifetime. Each handler is
        /// called directly because it finishes its work before returning, so dropping the returned
        /// observable loses nothing. Only the firmware branch checks agency approval.
        /// </summary>
        private IObservable<Unit> OnValidateAfterActivated()
        {
            // highlight the last used update type for the viewmodel lifespan only
            switch (LastUpdateType)
            {
                case UpdateType.IntEt:
                    IsIntEtChecked = true;
                    OnIntEtChecked();
                    break;

                case UpdateType.Options:
                    IsOptionsChecked = true;
                    OnOptionsChecked();
                    break;

                case UpdateType.Firmware:
                default:
                    IsFirmwareChecked = true;
                    OnFirmwareChecked();
                    CheckForAgencyApprovedMeters();
                    break;
            }
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// SaveLastUpdateFilePath runs while LastUpdateType still holds the previous type, so the
        /// current path is stored under the type being left. For example, leaving Options with
        /// "opt.cfg" stores it in LastOptionsFilePath before the firmware path is loaded.
        /// </summary>
        private IObservable<Unit> OnFirmwareChecked()
        {
            SaveLastUpdateFilePath();

            LastUpdateType = UpdateType.Firmware;
            UpdateFilePath = LastFirmwareFilePath;
            ChooseFileButtonContent = Resources.GIDS_chooseFirmwareFile;
            // Outside multi-select meters, "update all" is forced off. A change here triggers
            // UpdateAllCheckedCommand through the activation pipeline.
            IsUpdateAllChecked = MeterVm is IMultiSelectFirmwareUpdate && _updateAllPreference;
            return Observable.Return(Unit.Default);
        }

        private IObservable<Unit> OnOptionsChecked()
        {
            SaveLastUpdateFilePath();

            LastUpdateType = UpdateType.Options;
            // Assigning the path starts validation, unless the path is empty or equals the
            // previous one.
            UpdateFilePath = LastOptionsFilePath;
            ChooseFileButtonContent = Resources.GIDS_chooseOptionsFile;
            return Observable.Return(Unit.Default);
        }

        private IObservable<Unit> OnIntEtChecked()
        {
            SaveLastUpdateFilePath();

            LastUpdateType = UpdateType.IntEt;
            UpdateFilePath = LastIntEtFilePath;
            ChooseFileButtonContent = Resources.GIDS_chooseIntEtFile;
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Returns an empty observable on every path, so its effect lies in the property changes
        /// and messages. With "update all" on a multi-select meter, it hides the options and IntEt
        /// choices and shows the multi-select column. Otherwise it restores those choices and hides
        /// the column.
        /// </summary>
        private IObservable<Unit> OnUpdateAllChecked()
        {
            var obs_Unit = Observable.Empty<Unit>();
            if (IsUpdateAllChecked && MeterVm is IMultiSelectFirmwareUpdate)
            {
                IsOptionsChecked = false;
                CanShowOptionsUpdate = false;
                CanShowIntEtUpdate = false;
                JObject message = new()
                {
                    { "Id", (MeterVm as IHasFiles)?.Id ?? 0 },
                    { "Key", MeterVm?.Model?.ModelKey ?? string.Empty },
                    { "MeterType", (int?)MeterVm?.Model?.MeterType ?? 0 },
                    { "EventType", 4 },
                    { "FilePath", UpdateFilePath },
                    { "Version", MeterVm?.Model?.FirmwareVersion }
                };
                WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMultiSelectColumn", message));
                // The file-change message needs a path, so listeners are told about the file only
                // once one is chosen.
                if (!String.IsNullOrEmpty(UpdateFilePath))
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("MultiSelectFirmwareFileChange", message));
                    return obs_Unit;
                }
            }
            else
            {
                CanShowOptionsUpdate = true;
                CanShowIntEtUpdate = true;
                WeakReferenceMessenger.Default.Send(new MessagePayload("HideMultiSelectColumn"));
            }
            return obs_Unit;
        }

        /// <summary>
        /// Asks at most until permission is granted. Once AllowAgencyUpdate is true, later checks
        /// skip the prompt. When no agency-approved meter is involved, the flag keeps its previous
        /// value.
        /// </summary>
        public void CheckForAgencyApprovedMeters()
        {
            IsAnyAgencyApprovedSelected = GetAnyAgencyMeters();
            if (IsAnyAgencyApprovedSelected && !AllowAgencyUpdate)
            {
                AllowAgencyUpdate = ShowConfirmAgencyUpdate();
            }
        }

        /// <summary>
        /// Scans the dev panel for meters that are multi-select checked and visible, agency-support
        /// enabled with approved firmware, and of the panel's multi-select type or its group. A
        /// null panel makes the scan false, and the result then depends on this meter's own flags.
        /// </summary>
        public bool GetAnyAgencyMeters()
        {
            var dpvm = MeterVm.DevPanelVM;
            bool anyAgencyMeters = dpvm?.ViewModelDictionary.Values.Any(mvm =>
            {
                bool procFlags = mvm is IAgencySupport asm 
                                    && asm.IsAgencySupportEnabled 
                                    && asm.IsFirmwareAgencyApproved;
                bool meterSelected = mvm.IsMultiSelectCheckVisible && mvm.IsMultiSelectChecked;
                bool sameType = mvm.Model.MeterType == dpvm.MultiSelectMeterType
                    || mvm.IsSameMultiGroupType(mvm.Model.MeterType, dpvm.MultiSelectMeterType);
                return procFlags && meterSelected && sameType;
            }) == true;

            // Equivalent to an OR of the panel scan and this meter's own agency flags.
            return anyAgencyMeters ? anyAgencyMeters 
                : MeterVm is IAgencySupport asm && asm.IsAgencySupportEnabled && asm.IsFirmwareAgencyApproved;
        }

        /// <summary>
        /// The answer is captured by the subscription callback. The method returns whatever result
        /// holds when Subscribe returns, so an answer that arrives later does not change the return
        /// value.
        /// </summary>
        public bool ShowConfirmAgencyUpdate()
        {
            bool result = false;
            string message = Resources.GIDS_AgencyApprovedFirmwareUpdateWarning;
            if (IsViewActivated)
                ConfirmAgencyUpdate.Handle(message).Subscribe((y) => result = y).DisposeWith(_disposables);
            return result;
        }

        /// <summary>
        /// The dialog opens in the folder of the current file, with a filter derived from the meter
        /// type and the selected update type. LastUpdateFilePath keeps the path from before the
        /// choice.
        /// </summary>
        private IObservable<Unit> OnChooseUpdateFile()
        {
            var obs_Unit = Observable.Empty<Unit>();
            var (defaultExtension, filter)
                = FileTypes.GetFileFilter(FileTypes.GetFileType(MeterVm.Model.MeterType, LastUpdateType));
            string initalDirectory = Path.GetDirectoryName(UpdateFilePath);
            LastUpdateFilePath = UpdateFilePath;
            OpenFileDialogViewModel ofvm = new()
            {
                InitialDirectory = initalDirectory,
                DefaultExt = defaultExtension,
                Filter = filter,
                Multiselect = false
            };

            SharedInteractions.ShowOpenFileDialog
                .Handle(ofvm).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((output) =>
                {
                    ofvm = output;
                    if (ofvm.Result.GetValueOrDefault() && UpdateFilePath != ofvm.FileName)
                    {
                        // Validity is cleared before the new path is set, so the update stays
                        // disabled until the validation pipeline reports on the new file. Choosing
                        // the same file again or cancelling the dialog changes nothing.
                        ValidUpdateFile = false;
                        UpdateFilePath = ofvm.FileName;
                        CheckForAgencyApprovedMeters();
                    }
                })
                .DisposeWith(_disposables);

            return obs_Unit;
        }

        /// <summary>
        /// Cleanup runs first. During the upload stage with a live token, the upload is cancelled
        /// and the dialog stays open; in every other case the dialog closes. The Unit argument only
        /// fixes the element type of the empty result.
        /// </summary>
        private IObservable<Unit> OnCancelUpload()
        {
            CancelUploadCleanup();
            if (UpdateProgressStage.Upload == MeterVm.UpdateStage)
            {
                if (_ctsUpload != null)
                {
                    _ctsUpload.Cancel();
                    // Clearing the token means a second cancel during the same stage closes the
                    // dialog instead.
                    _ctsUpload = null;
                }
                else
                {
                    OnClose();
                }
            }
            else
            {
                OnClose();
            }
            return Observable.Empty<Unit>(Unit.Default);
        }

        /// <summary>
        /// Closing is dispatched to the UI thread. Marking cancel as handled there stops
        /// CancelUploadCleanup from running after the close.
        /// </summary>
        private IObservable<Unit> OnClose()
        {
            Ioc.Default.GetService<IDispatcherHelper>()
                .CheckBeginInvokeOnUi(() =>
                {
                    IsCancelHandled = true;
                    RequestClose?.Invoke();
                });
            return Observable.Empty<Unit>(Unit.Default);
        }

        // Validation methods
        private bool ValidateUpdateFile(string filePath)
        {
            // Passes only for a non-blank path that names an existing file.
            return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
        }

        /// <summary>
        /// Starts as (Rejected, file exists). For firmware, it reads the from/to versions, asks the
        /// meter for the direction, stores the version text and, unless the direction is None, asks
        /// the user. Options only set the direction to None. IntEt keeps Rejected.
        /// </summary>
        private async Task<(UpdateDirection Update, bool Summary)> ValidateVersionAndDirection(string filePath)
        {
            (UpdateDirection Update, bool Summary) result
                = (UpdateDirection.Rejected, ValidateUpdateFile(filePath));
            if (result.Summary)
            {
                if (IsFirmwareChecked)
                {
                    var fromTo = await MeterVm.GetFromToVersionString(filePath);
                    var r = await MeterVm.GetUpdateDirection(fromTo.ToVersion, fromTo.FromVersion);
                    FromToVersionString = fromTo.FullVersion;
                    result.Update = r.Direction;
                    if (UpdateDirection.None != r.Direction)
                    {
                        // On other meter types a Rejected direction is invalid, so Summary ends
                        // false whatever the user answers. On the named type, a "yes" keeps
                        // Summary true.
                        var invalid = UpdateDirection.Rejected == r.Direction && MeterVm is not ISpartanMeterViewModel<ISpartanMeterModel>;
                        try
                        {
                            string message = r.LogMessage;
                            // Summary takes the awaited answer. A "no", or an invalid direction,
                            // clears it.
                            result.Summary = await ConfirmUpdateDirection.Handle(message) && !invalid;
                        }
                        catch (UnhandledInteractionException<string, bool> ex)
                        {
                            // With no registered handler, the assignment above never happens, so
                            // Summary keeps the file-exists value.
                            ex.ToFullExceptionString(int.MaxValue);
                        }
                    }
                }
                else if (IsOptionsChecked)
                {
                    result.Update = UpdateDirection.None;
                }
            }
            return result;
        }

        /// <summary>
        /// Agency approval is checked first. The multi-select branch returns an empty observable
        /// and leaves the update to listeners of the message. The single-meter branch returns the
        /// upload itself, so the command completes when the meter's update task does.
        /// </summary>
        private IObservable<Unit> OnMeterUpdate()
        {
            IObservable<Unit> upgrade = Observable.Empty<Unit>();
            UpdateFileType ft = FileTypes.GetFileType((MeterVm?.Model as IMeter).MeterType, LastUpdateType);
            MeterVm.UpdateFilePath = UpdateFilePath;
            bool proceed = true;
            CheckForAgencyApprovedMeters();
            // Proceeds only when no agency-approved meter is involved or the user allowed the
            // update.
            proceed = !IsAnyAgencyApprovedSelected || AllowAgencyUpdate;
            if (proceed)
            {
                if (IsUpdateAllChecked && MeterVm is IMultiSelectFirmwareUpdate)
                {
                    // Reset to false so that only an answer given by the time Subscribe returns
                    // lets the multi-select update go ahead.
                    proceed = false;
                    ConfirmUpdateStopsMeter.Handle(Resources.GIDS_MultiSelectFirmwareUpdateYesNo)
                        .Subscribe(b => proceed = b)
                        .DisposeWith(_disposables);

                    if (proceed)
                    {
                        JObject message = new()
                        {
                            { "FilePath", UpdateFilePath },
                            { "Version", MeterVm?.Model.FirmwareVersion },
                            { "FileType", (int)ft }
                        };
                        WeakReferenceMessenger.Default.Send(new MessagePayload("MultiSelectFirmwareUpdate", message));
                    }
                }
                else
                {
                    // Uses the meter's own token source when it has one, otherwise a new one, and
                    // keeps it for OnCancelUpload.
                    _ctsUpload = MeterVm?.UpdateCts ?? new CancellationTokenSource();
                    upgrade = MeterVm?.UpdateMeterAsync(MeterVm.UpdateFilePath, ft, _ctsUpload.Token).ToObservable();
                }

                if (proceed)
                {
                    // The preference is saved only when the update proceeds. The one-second close
                    // timer is tied to _disposables, so disposing first cancels it, and a disposed
                    // instance is also filtered out.
                    _persistenceManager?.Set("Options", "UpdateAllSelected", IsUpdateAllChecked);
                    // standard close routine does necisary cleanup
                    Observable.Timer(TimeSpan.FromSeconds(1))
                        .Select(_ => IsDisposed)
                        .Where(y => y != true)
                        .Select(_ => Unit.Default)
                        .InvokeCommand(CloseCommand)
                        .DisposeWith(_disposables);
                }
            }
            return upgrade;
        }

        /// <summary>
        /// Broadcasts a request to put the multi-select column back to its defaults.
        /// CancelUploadCleanup calls it.
        /// </summary>
        private void ResetMultiSelectColumn()
        {
            JObject message = new()
            {
                { "EventType", 4 }
            };
            WeakReferenceMessenger.Default.Send(new MessagePayload("RestoreMultiSelectDefaults", message));
        }

        /// <summary>
        /// A blank path leaves every remembered path untouched. Any type value other than Options
        /// or IntEt is stored as firmware.
        /// </summary>
        private void SaveLastUpdateFilePath()
        {
            bool saveFile = !string.IsNullOrWhiteSpace(UpdateFilePath);
            if (saveFile)
            {
                LastUpdateFilePath = UpdateFilePath;
                switch (LastUpdateType)
                {
                    case UpdateType.Options:
                        LastOptionsFilePath = UpdateFilePath;
                        break;

                    case UpdateType.IntEt:
                        LastIntEtFilePath = UpdateFilePath;
                        break;

                    case UpdateType.Firmware:
                    default:
                        LastFirmwareFilePath = UpdateFilePath;
                        break;
                }
            }
        }
        /// <summary>
        /// Also sets MeterVm.AllFilesDownloaded, which feeds MeterUpdateAvailable. For example,
        /// firmware on an SE4 meter gives true and returns false, and firmware on another type
        /// gives false and returns true. IntEt gives true and returns false.
        /// </summary>
        private bool ShowHideAllFilesDownloaded(UpdateType utype)
        {
            bool result = false;
            MeterVm.AllFilesDownloaded = true;
            switch (utype)
            {
                case UpdateType.IntEt:
                    break;

                case UpdateType.Options:
                case UpdateType.Firmware:
                default:
                    switch (MeterVm?.Model?.MeterType)
                    {
                        case MeterType.SE4:
                        case MeterType.SDC4:
                            break;

                        default:
                            MeterVm.AllFilesDownloaded = false;
                            result = true;
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Both version helpers pass the text straight to the meter view model's matching method.
        /// </summary>
        private Task<(int, int, int, int)> ExtractFileVersion(string version) => MeterVm.ExtractFileVersion(version);

        private Task<(int, int, int, int)> ExtractMeterVersion(string version) => MeterVm.ExtractMeterVersion(version);

        #endregion Commands

        #region Dispose management
        /// <summary>
        /// The guard makes repeat calls do nothing but call the base. Disposing _disposables stops
        /// the derived-property helpers, the pending close timer and the dialog subscriptions.
        /// Setting IsDisposed raises a change, and the finally block calls the base even if cleanup
        /// throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _ctsUpload?.Dispose();
                        _ctsUpload = null;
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
        #endregion Dispose management
    }
}
