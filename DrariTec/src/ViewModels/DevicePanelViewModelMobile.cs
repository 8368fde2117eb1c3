/*
 * Mobile device panel view model that keeps every tab in one flat list, the first group of
 * TabHeaderList, and opens a page for whichever device is selected. Once base initialization has
 * finished, it watches SelectedDevice on the UI scheduler and checks every 500 ms for a flag set
 * by HideMeter, so the tab-header backup runs once per tick rather than once per hide. A reorder
 * goes to the connection service at once and reaches the on-screen list 1.8 s later. Unsupported
 * meters are added at most once per serial number, and the selection subscription is released on
 * dispose.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using ReactiveUI;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LorvaDex.Core;

namespace DrariTec.ViewModels
{
    public class DevicePanelViewModelMobile : DevicePanelViewModel, IDevicePanelViewModelMobile
    {
        /// <summary>
        /// Started in the constructor and returned by the override, so awaiting Initialization
        /// covers the base setup and this class's subscriptions.
        /// </summary>
        private readonly Task _initialization;
        public override Task Initialization => _initialization;
        /// <summary>
        /// Set by HideMeter and read and cleared by the 500 ms poll, so three hides within one tick
        /// lead to a single backup.
        /// </summary>
        private bool _needBackupTabHeaderList = false;
        private CompositeDisposable _disposables;

        private async Task InitializeAsync()
        {
            // Awaiting the base first means selection handling begins only after the base panel is
            // ready.
            await base.Initialization;
            this.WhenAnyValue(x => x.SelectedDevice)
                .Where(d => d != null)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Subscribe(HandleSelectedDevice)
                .DisposeWith(_disposables);
            
            // This subscription is not added to _disposables; it ends through TakeUntil when
            // IsDisposed becomes true.
            Observable.Interval(TimeSpan.FromMilliseconds(500))
                .TakeUntil(this.WhenAnyValue(x => x.IsDisposed).Where(d => d))
                .Where(_ => _needBackupTabHeaderList)
                .Subscribe(_ =>
                {
                    // The flag is cleared before the backup, so a hide made during the backup sets
                    // it again and is picked up on a later tick.
                    _needBackupTabHeaderList = false;
                    BackupTabHeaderList();
                });
        }
        
        public INavigationService NavigationService { get; set; }

        /// <summary>
        /// Assumes TabHeaderList holds at least one group; GetMeterParent returns this same group.
        /// </summary>
        public BatchObservableCollection<ITabViewModel> FlatTabHeaderList => TabHeaderList[0].Items;

        public DevicePanelViewModelMobile(KnownMeterReader meterReader, IConnectionService connService, IModelFactory modelFactory,
            INavigationService navigationService, IPersistenceManager persistenceManager, IDataStoreProvider dataStoreProvider,
            ILdEnvironment ldEnvironment, IAutomatedDownloadManager automatedDownloadManager, IPortProvider portProvider,
            IDependencyWrapper<IOwnMeterCollection> meterCollection, ILogProvider logProvider, IRemoteResourceCache remoteResourceCache,
            IDispatcherHelper dispatcherHelper, ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper,
            ICommonUtilities commonUtilities) : base(meterReader, connService, modelFactory, persistenceManager, automatedDownloadManager,
            portProvider, meterCollection, remoteResourceCache, spartanConnectedDeviceHelper, commonUtilities)
        {
            // Must exist before InitializeAsync runs, because the selection subscription is added
            // to it.
            _disposables = new CompositeDisposable();
            _commonUtilities = commonUtilities;
            NavigationService = navigationService;
            // Started last, after every field it uses has been set.
            _initialization = InitializeAsync();
        }

        public void UpdateMetersLists(int startPosition, int endPosition)
        {
            _connectionService.UpdateItemsList(startPosition, endPosition);            
            // The on-screen list is moved 1.8 s after the connection list, on the UI thread.
            Task.Delay(1800).ContinueWith(t => _dispatcherHelper.CheckBeginInvokeOnUi(() => MoveItemInList(FlatTabHeaderList, startPosition, endPosition)));
        }

        private void MoveItemInList(BatchObservableCollection<ITabViewModel> list, int startPosition, int endPosition)
        {
            // Example: with 5 items, moving 1 to 3 removes the item at 1, leaving 4, then inserts
            // it at 3. A negative position, a start at or past the end, or equal positions leave
            // the list unchanged.
            var count = list.Count;
            if (startPosition >= 0 && endPosition >= 0 && startPosition < count && startPosition != endPosition)
            {
                ITabViewModel item = list[startPosition];
                if (item != null)
                {
                    // Removal and insertion happen under one lock on the list, so code that also
                    // locks it never sees the item missing.
                    lock (list)
                    {
                        list.RemoveAt(startPosition);
                        list.Insert(endPosition, item);
                    }
                }
            }
        }

        private readonly ICommonUtilities _commonUtilities;

        /// <summary>
        /// A meter the app cannot drive (an 831C in secure mode) joins the flat list once, as a
        /// plain offline meter whose "unsupported" note can be shown.
        /// </summary>
        public async Task<int?> AddUnsupportedDevice(ILDConnection conn)
        {
            // Returns null when a meter with this serial number is already listed; otherwise it
            // returns the new tab's Id.
            if (FlatTabHeaderList.OfType<IMeterViewModel>().Any(m => m.Model?.SerialNumber == conn.SerialNumber))
                return null;
            var model = await NewMeterModel.FactoryCreateAsync(conn, _commonUtilities?.LogProvider);
            var mvm = (MeterViewModelBase)await NewMeterViewModel.FactoryCreateAsync(model, _commonUtilities, this);
            // The new entry is a plain Meter tab headed by the model key, with its unsupported
            // note turned on.
            mvm.TabType = TabType.Meter;
            mvm.HeaderText = model.ModelKey;
            mvm.EnableUnsupportedInfo = true;
            FlatTabHeaderList.Add(mvm);
            return mvm.Id;
        }

        public override CollectionTabViewModel GetMeterParent(IMeterViewModel mvm)
        {
            // Every meter has the single flat group as its parent, whatever mvm is.
            return TabHeaderList[0];
        }

        private void HandleSelectedDevice(ITabViewModel device)
        {
            try
            {
                _dispatcherHelper.CheckBeginInvokeOnUi(async () =>
                {
                    switch (device)
                    {
                        // 21 and 730 meters open the dosimeter page whether or not they are
                        // online; 831A and HVM200 meters navigate only when online.
                        case Mx21MeterViewModel meter21:
                            NavigationService.NavigateTo("DosimeterPage", meter21);
                            break;
                        case M730MeterViewModel meter730:
                            NavigationService.NavigateTo("DosimeterPage", meter730);
                            break;
                        case M831AMeterViewModel meter831A:
                            if (meter831A.IsOnline) 
                            {
                                // An 831C is matched by the 831A case, so it is told apart here
                                // and sent to SoundAdvisorPage.
                                if (meter831A is M831CMeterViewModel meter831C)
                                    NavigationService.NavigateTo("SoundAdvisorPage", meter831C);
                                else
                                    NavigationService.NavigateTo("Model831APage", meter831A);
                            }
                            break;
                        case Hvm200MeterViewModel hvm200:
                            if (hvm200.IsOnline)
                                NavigationService.NavigateTo("HVMPage", hvm200);
                            break;
                    }
                });
            }
            catch (Exception e)
            {
                // The full chain of nested messages is written to the console, and the exception
                // goes no further.
                var allNestedMessages = e.ToFullExceptionString();
                Console.WriteLine($"{DateTime.Now}: DevicePanelViewModelMobile.cs; HandleSelectedDevice(); Exception: {allNestedMessages}");
            }
        }
        
        public void HideMeter(int index)
        {
            // index is a position in the flat list; only meter tabs are hidden and flag a backup.
            if (FlatTabHeaderList[index] is IMeterViewModel mvm)
            {
                this.HideMeter(mvm);
                _needBackupTabHeaderList = true;
            }
        }
        
        protected void InsertIntoTabHeaderList(ITabViewModel item)
        {
            // Items with a null or empty header are skipped, and so is any item whose header is
            // already in the list.
            if (item != null && !string.IsNullOrEmpty(item.HeaderText))
            {
                var existing = FlatTabHeaderList.FirstOrDefault(d => d.HeaderText == item.HeaderText);
                if (existing == null)
                {
                    // Temporary Catch to allow for more distinct list naming
                    if (item.HeaderText.StartsWith("730 A"))
                        item.HeaderText = "WD-" + item.HeaderText;
                    // The duplicate check compares the header before the prefix is added, so "730
                    // A1" is checked as is and then stored as "WD-730 A1".
                    FlatTabHeaderList.Add(item);
                }
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            try
            {
                // IsDisposed stops a second dispose, and finally makes sure base cleanup runs even
                // if this step throws.
                if (disposing && !_disposables.IsDisposed)
                    _disposables.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
