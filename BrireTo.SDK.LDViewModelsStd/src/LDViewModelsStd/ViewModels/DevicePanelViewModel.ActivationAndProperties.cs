/*
 * Wires up the device panel when its view activates and exposes the panel's bindable state.
 * OnActivated creates the confirmation interactions and reactive commands, then chains property
 * observations: a firmware file path that exists starts zip extraction, the extraction plus a
 * current version select the update file, and that selection sets readiness flags and the selected
 * meter's data. Failures from all three commands go to ShowUnhandledException, and most
 * subscriptions are tied to the activation's CompositeDisposable. The other members are
 * change-notifying properties over fields declared elsewhere in the partial class, plus lazily
 * built relay commands, one of which persists a per-tab option and applies a flag down a tab tree.
 */
using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
	public partial class DevicePanelViewModel : ReactiveObservableBase, IShowMessage, IDevicePanelViewModel, IDisposable
	{
	    /// <summary>
	    /// Receives the activation's CompositeDisposable and returns a completed task; any
	    /// exception thrown while wiring is caught here, so the returned task never carries it.
	    /// </summary>
	    private Task OnActivated(CompositeDisposable d)
	    {
	        try
	        {
	            // New interaction instances replace the fields on each activation, so handlers
	            // registered against an earlier activation's instances no longer receive requests.
	            _confirmUpdateDirection = new Interaction<string, bool>();
	            _confirmUpdateStopsMeter = new Interaction<string, bool>();
	            _confirmAgencyUpdate = new Interaction<string, bool>();
	            _confirmUpdateDfuMeter = new Interaction<string, bool>();
	            _displayMessageNoResponse = new Interaction<string, bool>();

	            _connectionService.ConnectionChange += _connectionService_ConnectionChange;
	            // Reads key "StatusInterval" from section "Options", with 2 passed as the default.
	            StatusInterval = Options.Get("Options", "StatusInterval", 2);
	            // The scan can execute only while DfuModeUpdateInProgress is false, and that
	            // can-execute signal is delivered on the main thread scheduler.
	            TriggerDfuScanCommand = ReactiveCommand.CreateFromTask(OnTriggerDfuScan, this.WhenAnyValue(x => x.DfuModeUpdateInProgress).Select(y => !y).ObserveOn(RxApp.MainThreadScheduler));
	            GetFilesFromZipArchiveCommand = ReactiveCommand.CreateFromTask<string, ExtractedFiles>(OnGetFilesFromZipArchive);
	            // Only results with a non-empty ExtractPath are stored, and storing one feeds the
	            // update-file selection set up further down.
	            GetFilesFromZipArchiveCommand.Where(y => !string.IsNullOrEmpty(y.ExtractPath)).Do(y => { }).Subscribe(y => ZipArchiveExtractedFiles = y).DisposeWith(d);
	            GetUpdateFileCommand = ReactiveCommand.CreateFromTask<(ExtractedFiles extracted, string version), ExtractedFiles>(args => OnGetFullOrPatchUpdateFile(args.extracted, args.version));
	            // Results with no update or DFU file are dropped before any state changes.
	            GetUpdateFileCommand.Where(y => !string.IsNullOrEmpty(y.UpdateOrDfuFile)).Do(y => { }).Subscribe(y =>
	            {
	                // Hands the selected extraction to the selected meter view model when it
	                // supports multi-select firmware update.
	                if (MultiSelectSelectedMeterVm is IMultiSelectFirmwareUpdate firmVm)
	                {
	                    firmVm.Extracted = y;
	                }
	                if (MultiSelectSelectedMeterVm is ISpartanMeterViewModel<ISpartanMeterModel> spartanVm)
	                {
	                    LastDfuFilePath = y.SelectedFilePath;
	                    // Any Spartan view model that is not an M730 view model is treated as an
	                    // M821.
	                    DfuMeterType = spartanVm switch
	                    {
	                        IM730MeterViewModel => MeterType.M730,
	                        _ => MeterType.M821,
	                    };
	                }
	                // Setting this recomputes IsMultiSelectExtractedFilesReady through the
	                // observation below.
	                MultiSelectExtractedFiles = y;
	            }).DisposeWith(d);

	            // Without a subscriber to ThrownExceptions, ReactiveUI sends command failures to
	            // its default exception handler; here each failure from the three commands is
	            // shown instead.
	            Observable.Merge(TriggerDfuScanCommand.ThrownExceptions, GetFilesFromZipArchiveCommand.ThrownExceptions, GetUpdateFileCommand.ThrownExceptions)
	                .SelectMany(ShowUnhandledException).Subscribe().DisposeWith(d);
	            // This is the first link in a chain. A firmware path that exists triggers
	            // extraction. The extraction result plus a non-blank current version then trigger
	            // selection of the full or patch update file. Like the pipelines above, these
	            // InvokeCommand subscriptions are added to d.
	            this.WhenAnyValue(x => x.MultiSelectFirmwareFile).Where(zipArchive => !string.IsNullOrWhiteSpace(zipArchive) && System.IO.File.Exists(zipArchive)).Do(y => { }).InvokeCommand(GetFilesFromZipArchiveCommand).DisposeWith(d);
	            // Emits whenever either value changes, so a new version with the same extraction
	            // runs selection again; a pair whose UpdateOrDfuFile or version is blank or
	            // whitespace is filtered out.
	            this.WhenAnyValue(x => x.ZipArchiveExtractedFiles, x => x.MultiSelectCurrentFirmwareVersion,
	                (extracted, version) => (extracted, version)).Where(args => !string.IsNullOrWhiteSpace(args.extracted.UpdateOrDfuFile)
	                    && !string.IsNullOrWhiteSpace(args.version)).Do(y => { }).InvokeCommand(GetUpdateFileCommand).DisposeWith(d);
	            // The flag is true exactly when the current selection names an update or DFU file;
	            // an empty UpdateOrDfuFile gives false.
	            this.WhenAnyValue(x => x.MultiSelectExtractedFiles).Select(y => !string.IsNullOrEmpty(y.UpdateOrDfuFile)).Do(y => { }).Subscribe(y => IsMultiSelectExtractedFilesReady = y);
	            // WhenAnyValue emits the current value on subscribing, so SetDoStatusUpdates
	            // receives the initial setting as well as every later change.
	            this.WhenAnyValue(x => x.IsStatusUpdateAllowed).Subscribe(SetDoStatusUpdates);

	            QueueRecentOfflineMeterLoad(d);
	            // Each change of the in-progress flag yields a one-value observable carrying its
	            // negation, assigned to CanTriggerDfuScan on the main thread.
	            this.WhenAnyValue(x => x.DfuModeUpdateInProgress).Select(y => Observable.Return(!y)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(z => { CanTriggerDfuScan = z; }).DisposeWith(d);

	            if (IsWindowsOS)
	            {
	                // On Windows a single scan is requested five seconds after activation unless
	                // the view model is disposed by then; InvokeCommand skips the call if the
	                // command cannot execute at that moment.
	                Observable.Timer(TimeSpan.FromSeconds(5)).Select(_ => IsDisposed).Where(y => !y).Select(_ => Unit.Default).InvokeCommand(TriggerDfuScanCommand).DisposeWith(d);
	            }

	            // Reached only when every step above completed, since an earlier exception jumps
	            // to the catch.
	            _isActivated = true;
	            Disposable.Create(() => { }).DisposeWith(d);
	        }
	        catch (Exception ex)
	        {
	            var msg = ex.ToFullExceptionString();
	        }
	        return Task.CompletedTask;
	    }

	    /// <summary>
	    /// The queued flag is set here and not cleared in this method, so later activations do not
	    /// queue a second load. The timer fires once after 100 ms on the main thread, skips the
	    /// load if the view model is disposed, and starts LoadInitialOfflineMeters without awaiting
	    /// it.
	    /// </summary>
	    private void QueueRecentOfflineMeterLoad(CompositeDisposable d)
	    {
	        if (_recentOfflineMetersLoadQueued)
	        {
	            return;
	        }

	        _recentOfflineMetersLoadQueued = true;
	        Observable.Timer(TimeSpan.FromMilliseconds(100), RxApp.MainThreadScheduler)
	            .Where(_ => !IsDisposed)
	            .Subscribe(_ => { LoadInitialOfflineMeters().SafeFireAndForget(); })
	            .DisposeWith(d);
	    }

	    /// <summary>
	    /// Read by the delayed timers in activation to skip work after disposal.
	    /// </summary>
	    public bool IsDisposed { get => _isDisposed; set => this.RaiseAndSetIfChanged(ref _isDisposed, value); }
		public ObservableCollection<CollectionTabViewModel> TabHeaderList
		{
			get => _tabHeaderList;
			set => this.RaiseAndSetIfChanged(ref _tabHeaderList, value);
		}
		public ObservableCollection<KnownMeterEntry> CopyOfHiddenMeterList
		{
			get => _copyOfHiddenMeterList;
			set => this.RaiseAndSetIfChanged(ref _copyOfHiddenMeterList, value);
		}
		public bool IsOverlayVisible
		{
			get => _isOverlayVisible;
			set => this.RaiseAndSetIfChanged(ref _isOverlayVisible, value);
		}
		public IList<UpdateMeter> UpdatingMeters
		{
			get => _updatingMeters;
			set => this.RaiseAndSetIfChanged(ref _updatingMeters, value);
		}
		public IList<int> ExcludeOnUpdateComplete
		{
			get => _excludeOnUpdateComplete;
			set => this.RaiseAndSetIfChanged(ref _excludeOnUpdateComplete, value);
		}
		public bool ScrollArrowsVisible
		{
			get => _scrollArrowsVisible;
			set => this.RaiseAndSetIfChanged(ref _scrollArrowsVisible, value);
		}
		public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? MeterViewContext
		{
			get => _meterViewContext;
			set => this.RaiseAndSetIfChanged(ref _meterViewContext, value);
		}
		public ITabViewModel SelectedDevice
		{
			get => _selectedDevice;
			set => this.RaiseAndSetIfChanged(ref _selectedDevice, value);
		}
		public bool IsBusy { get => _isBusy; set => this.RaiseAndSetIfChanged(ref _isBusy, value); }
		/// <summary>
		/// Assigned from stored options during activation.
		/// </summary>
		public int StatusInterval { get => _statusInterval; set => this.RaiseAndSetIfChanged(ref _statusInterval, value); }
		public bool IsMultiSelectColumnVisible { get => _isMultiSelectColumnVisible; set => this.RaiseAndSetIfChanged(ref _isMultiSelectColumnVisible, value); }
		public MeterType MultiSelectMeterType { get => _multiSelectMeterType; set => this.RaiseAndSetIfChanged(ref _multiSelectMeterType, value); }
		public MultiSelectEvent MultiSelectEvent { get => _multiSelectEvent; set => this.RaiseAndSetIfChanged(ref _multiSelectEvent, value); }
		public int MultiSelectSelectedMeterId { get => _multiSelectSelectedMeterId; set => this.RaiseAndSetIfChanged(ref _multiSelectSelectedMeterId, value); }
		public string MultiSelectSelectedMeterKey
		{
			get => _multiSelectSelectedMeterKey; set => this.RaiseAndSetIfChanged(ref _multiSelectSelectedMeterKey, value);
		}
		public IMeterViewModel MultiSelectSelectedMeterVm
		{
			get => _multiSelectSelectedMeterVm; set => this.RaiseAndSetIfChanged(ref _multiSelectSelectedMeterVm, value);
		}
		/// <summary>
		/// Setting this to the path of an existing file starts the extraction chain wired in
		/// OnActivated.
		/// </summary>
		public string MultiSelectFirmwareFile
		{
			get => _multiSelectFirmwareFile;
			set => this.RaiseAndSetIfChanged(ref _multiSelectFirmwareFile, value);
		}
		/// <summary>
		/// Must be non-blank for an extraction to proceed to update-file selection.
		/// </summary>
		public string MultiSelectCurrentFirmwareVersion
		{
			get => _multiSelectCurrentFirmwareVersion;
			set => this.RaiseAndSetIfChanged(ref _multiSelectCurrentFirmwareVersion, value);
		}
		public string MultiSelectPreparedFirmwareFile
		{
			get => _multiSelectPreparedFirmwareFile;
			set => this.RaiseAndSetIfChanged(ref _multiSelectPreparedFirmwareFile, value);
		}
		public bool IsMultiSelectPreparedFileReady
		{
			get => _isMultiSelectPreparedFileReady;
			set => this.RaiseAndSetIfChanged(ref _isMultiSelectPreparedFileReady, value);
		}
		/// <summary>
		/// Assigned from GetUpdateFileCommand results during activation.
		/// </summary>
		public ExtractedFiles MultiSelectExtractedFiles
		{
			get => _multiSelectExtractedFiles;
			set => this.RaiseAndSetIfChanged(ref _multiSelectExtractedFiles, value);
		}
		public bool IsMultiSelectExtractedFilesReady
		{
			get => _isMultiSelectExtractedFilesReady;
			set => this.RaiseAndSetIfChanged(ref _isMultiSelectExtractedFilesReady, value);
		}
		public IList<string>? ZipArchiveFileList
		{
			get => _zipArchiveFileList;
			set => this.RaiseAndSetIfChanged(ref _zipArchiveFileList, value);
		}
		/// <summary>
		/// Assigned from GetFilesFromZipArchiveCommand results that have an extract path.
		/// </summary>
		public ExtractedFiles ZipArchiveExtractedFiles
		{
			get => _zipArchiveExtractedFiles;
			set => this.RaiseAndSetIfChanged(ref _zipArchiveExtractedFiles, value);
		}
		public bool IsStatusUpdateAllowed
		{
			get => _isStatusUpdateAllowed;
			set => this.RaiseAndSetIfChanged(ref _isStatusUpdateAllowed, value);
		}
		/// <summary>
		/// While true, the DFU scan command cannot execute and CanTriggerDfuScan carries false.
		/// </summary>
		public bool DfuModeUpdateInProgress
		{
			get => _dfuModeUpdateInProgress;
			set => this.RaiseAndSetIfChanged(ref _dfuModeUpdateInProgress, value);
		}
		public bool IsAnyMeterUpdateInProgress
		{
			get => _isAnyMeterUpdateInProgress;
			set => this.RaiseAndSetIfChanged(ref _isAnyMeterUpdateInProgress, value);
		}
		public UpdateKind UpdateKind
		{
			get => _updateKind;
			set => this.RaiseAndSetIfChanged(ref _updateKind, value);
		}
		public IPersistenceManager Options => _options;
		public IDataStoreProvider DataStoreProvider => _dataStoreProvider;
		public DownloadEvent AutoDownloadDefault
		{
			get => _autoDownloadDefault;
			set => this.RaiseAndSetIfChanged(ref _autoDownloadDefault, value);
		}
		public ILdEnvironment LDEnvironment { get; private set; }
		public IUpdateManagerFactory UpdaterFactory
		{
			get
			{
				// Resolved from the Splat locator on every read rather than kept in a field.
				return Splat.Locator.Current.GetService<IUpdateManagerFactory>();
			}
		}
		public List<IMeterViewModel> ChangeList { get; set; }
		public MeterType DfuMeterType { get; set; }
		public KnownMeterReader DeviceSource { get; set; }
		public IDataStore ProjectSource { get; set; }
		public IAutomatedDownloadManager DownloadManager { get; set; }
		public LogType LogFile { get; set; }
		public ILogProvider LogProvider { get; private set; }

		public RelayCommand RefreshCommand { get; private set; }
		public RelayCommand<ProjectTabViewModel> RemoveProjectCommand
		{
			// Created on first access and reused after that; the async lambda means execution
			// returns before RemoveProject finishes.
			get => _removeProjectCommand ?? (_removeProjectCommand = new RelayCommand<ProjectTabViewModel>(async vm => await RemoveProject(vm)));
		}
		public RelayCommand<CollectionTabViewModel> HideInactive
		{
			// The first tab persists the meters option and the second the projects option; any
			// other tab gets the flag without persisting anything. Reaching the second comparison
			// needs TabHeaderList to hold at least two entries.
			get => _hideInactive ?? (_hideInactive = new RelayCommand<CollectionTabViewModel>(vm =>
			{
				if (vm == TabHeaderList[0])
				{
					_options.Set("Options", "HideInactiveInMeters", true);
				}
				else if (vm == TabHeaderList[1])
				{
					_options.Set("Options", "HideInactiveInProjects", true);
				}
				SetHideInactive(vm, true);
			}));
		}

		/// <summary>
		/// Sets the flag depth-first on the tab and every nested CollectionTabViewModel; items of
		/// other types, and their children, are skipped.
		/// </summary>
		private static void SetHideInactive(CollectionTabViewModel vm, bool val)
		{
			vm.HideInactive = val;

			foreach (CollectionTabViewModel item in vm.Items.OfType<CollectionTabViewModel>())
			{
				SetHideInactive(item, val);
			}
		}
	}
}
