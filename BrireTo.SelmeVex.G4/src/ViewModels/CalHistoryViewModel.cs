/*
 * Loads stored calibration records at construction, under a named single-access lock, and gives
 * them to a view in four forms: a meter list, a filtered and sorted record list, the selected
 * record's spectrum, and a date-ordered graph of offsets and spectral levels. Changing ShowMeter,
 * SelectedMeter or SelectedView refilters ActiveHistories and then rebuilds ActiveHistoryGraph.
 * Setting ActiveHistories selects its first record, which rebuilds ActiveSpectra. "Add
 * Calibration" messages from the weak-reference messenger are merged without duplicates, refresh
 * the view on the UI thread and are then saved. "Get Last Cal Dates" messages are answered by
 * writing the latest dates back into the object that was sent. The update methods share the
 * selected meter, the _min/_max range and the firstTimeThru flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class CalHistoryViewModel : BaseViewModel
    {
        
        /// <summary>
        /// Chains to the main constructor with a new CalHistoryModel, so the log is loaded and the
        /// message handler registered exactly as that constructor does.
        /// </summary>
        public CalHistoryViewModel(IDispatcherHelper dispatcherHelper) : this(new CalHistoryModel(), dispatcherHelper)
        {
            CloseButtonVisibility = VisibleState.Hidden;
        }
        
        /// <summary>
        /// Row of the spectrum table: a band label and its level, each raising change notification
        /// through SetProperty only when the value differs.
        /// </summary>
        public class SpectraData : ObservableObject
        {
            private string _frequency;

            public string Frequency
            {
                get { return _frequency; }
                set { SetProperty(ref _frequency, value); }
            }

            private double _level;

            public double Level
            {
                get { return _level; }
                set { SetProperty(ref _level, value); }
            }

        }

        /// <summary>
        /// One point of the history graph, built per record in UpdateActiveHistoryGraph; each
        /// setter raises PropertyChanged only when the new value differs. X1 to X5 hold levels at
        /// fixed bands and stay NaN when the record has no spectral data.
        /// </summary>
        public class GraphData : ObservableObject
        {
            public PreampType Preamp { get; set; }

            /// <summary>
            /// Defaults to the epoch used for stored dates, which is what a stored date of 0
            /// seconds converts to.
            /// </summary>
            private DateTime _calibrationDate = SlmConstants.Epoch;

            public DateTime CalibrationDate
            {
                get => _calibrationDate;
                set
                {
                    if (_calibrationDate != value)
                    {
                        _calibrationDate = value;
                        OnPropertyChanged(nameof(CalibrationDate));
                    }
                }
            }

            private string _calibrationDateStr = string.Empty;
            public string CalibrationDateStr
            {
                get => _calibrationDateStr;
                set
                {
                    if (_calibrationDateStr != value)
                    {
                        _calibrationDateStr = value;
                        OnPropertyChanged(nameof(CalibrationDateStr));
                    }
                }
            }

            private double _calibrationOffset = 0.0;
            public double CalibrationOffset
            {
                get => _calibrationOffset;
                set
                {
                    if (_calibrationOffset != value)
                    {
                        _calibrationOffset = value;
                        OnPropertyChanged(nameof(CalibrationOffset));
                    }
                }
            }

            private double _standardLevel = 0.0;
            public double StandardLevel
            {
                get => _standardLevel;
                set
                {
                    if (_standardLevel != value)
                    {
                        _standardLevel = value;
                        OnPropertyChanged(nameof(StandardLevel));
                    }
                }
            }

            private double _measuredLevel = 0.0;
            public double MeasuredLevel
            {
                get => _measuredLevel;
                set
                {
                    if (_measuredLevel != value)
                    {
                        _measuredLevel = value;
                        OnPropertyChanged(nameof(MeasuredLevel));
                    }
                }
            }

            private double _x1 = 0.0;
            public double X1
            {
                get => _x1;
                set
                {
                    if (_x1 != value)
                    {
                        _x1 = value;
                        OnPropertyChanged(nameof(X1));
                    }
                }
            }

            private double _x2 = 0.0;
            public double X2
            {
                get => _x2;
                set
                {
                    if (_x2 != value)
                    {
                        _x2 = value;
                        OnPropertyChanged(nameof(X2));
                    }
                }
            }

            private double _x3 = 0.0;
            public double X3
            {
                get => _x3;
                set
                {
                    if (_x3 != value)
                    {
                        _x3 = value;
                        OnPropertyChanged(nameof(X3));
                    }
                }
            }

            private double _x4 = 0.0;
            public double X4
            {
                get => _x4;
                set
                {
                    if (_x4 != value)
                    {
                        _x4 = value;
                        OnPropertyChanged(nameof(X4));
                    }
                }
            }

            private double _x5 = 0.0;
            public double X5
            {
                get => _x5;
                set
                {
                    if (_x5 != value)
                    {
                        _x5 = value;
                        OnPropertyChanged(nameof(X5));
                    }
                }
            }
        }

        public CalHistoryViewModel(CalHistoryModel model, IDispatcherHelper dispatcherHelper) : base(Resources.GIDS_CALIBRATION_HISTORIES, ConnectionType.Offline, string.Empty, 0)
        {
            _model = model;
            _dispatcherHelper = dispatcherHelper;
            // Starts the range inverted, with min above max, so the first offset seen in
            // UpdateActiveHistoryGraph replaces both; until then Minimum reads 9995 and Maximum
            // -9995.
            _min = 10000.0;
            _max = -10000.0;
            CloseButtonVisibility = VisibleState.Hidden;
            try
            {
                // The named lock is held only around LoadLogFile. If it can't be obtained, the
                // TimeoutException handler below runs instead and UpdateAvailableMeters is
                // skipped, leaving AvailableMeters empty and SelectedMeter blank.
                using (var _ = new SingleAccessResource(3000, "CalHistoryLogAccess"))
                {
                    // We can access the saved Calibration Histories, so read them in
                    _model.LoadLogFile();
                }

                // Runs after the lock is released and fills the meter list; the AvailableMeters
                // setter then selects the first meter, whose setter builds the record list and
                // graph.
                UpdateAvailableMeters();
            }
            catch (TimeoutException ex)
            {
                // We can't access the saved Calibration Histories because they are being accessed elsewhere
                string msg = ex.Message;
                LogFileStd.WriteLog("Timeout waiting for access to calibration history log file:" + msg);

                msg = "The Calibration History log file is in use by another instance of G4. Calibration Histories will not be available.";
                // Declared before assignment so the callback can capture it and dispose itself; a
                // period of Infinite makes it fire only once, after the due time.
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(_ =>
                {
                    // The timer callback runs on a thread-pool thread, so the message box is
                    // marshalled to the UI through the dispatcher helper resolved from the Ioc
                    // container.
                    Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(() =>
                    {
                        // Show this message in a callback after 3 seconds so it can be seen on top of the G4
                        MsgBox.Show(msg, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    timer.Dispose();
                }, null, 3000, System.Threading.Timeout.Infinite);
            }

            // Registered by weak reference. This view model also receives its own
            // "CalHistoryListUpdated" payloads sent from UpdateActiveHistories, which
            // ProcessMessage ignores because no case matches them.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);

            TabType = Core.TabType.Unknown; //On Tabs

            return;
        }

        /// <summary>
        /// Dispatches on the notification text, and any other text does nothing. Exceptions in
        /// either case are written to the console and swallowed, so they never propagate back into
        /// the messenger's send.
        /// </summary>
        private void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            switch (notificationMessage.Notification)
            {
                case "Add Calibration":
                    try
                    {
                        // The as cast gives null for any payload that isn't a List<Calibration>,
                        // and such messages are ignored.
                        List<Calibration> payload = notificationMessage.MessageObj as List<Calibration>;
                        if (null != payload)
                        {
                            AddCalibrations(payload);
                        }
                        break;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message + e.StackTrace);
                        break;
                    }

                case "Get Last Cal Dates":
                    try
                    {
                        if (notificationMessage.MessageObj is ICalibrationInfo meter)
                        {
                            // Builds the lookup key from the sender's meter type and serial
                            // number, to compare against each record's ModelSerialKey.
                            string meterKey = MeterKeyProvider.GetMeterKey(meter.MeterType, meter.SerialNumber);
                            // Takes the newest Normal record by CalibrationDate; the CalCheck
                            // query below does the same for check records.
                            var lastCalibration = CalHistoryModel.CalHistories
                                .Where(h => h.ModelSerialKey == meterKey && h.CalibrationType == CalibrationType.Normal)
                                .OrderByDescending(h => h.CalibrationDate)
                                .FirstOrDefault();
                            var lastCalCheck = CalHistoryModel.CalHistories
                                .Where(h => h.ModelSerialKey == meterKey && h.CalibrationType == CalibrationType.CalCheck)
                                .OrderByDescending(h => h.CalibrationDate)
                                .FirstOrDefault();
                            // The answer is written into the object that was sent, which is how
                            // the sender receives it; 0 means no record of that type exists for
                            // the meter.
                            meter.LastCalibration = lastCalibration?.CalibrationDate ?? 0;
                            meter.LastCalCheck = lastCalCheck?.CalibrationDate ?? 0;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message + e.StackTrace);
                    }
                    break;
            }
        }

        private double _min;
        /// <summary>
        /// Pads the lowest offset by 5 for the graph axis, so offsets from -0.05 to 0.30 give an
        /// axis from -5.05 to 5.30. The setter stores the raw value, so reading it back returns
        /// that value minus 5.
        /// </summary>
        public double Minimum
        {
            get
            {
                return (_min - 5.0);
            }
            set
            {
                _min = value;
            }
        }

        private double _max;
        /// <summary>
        /// Same padding above the highest offset: a _max of 0.30 reads as 5.30.
        /// </summary>
        public double Maximum
        {
            get
            {
                return (_max + 5.0);
            }
            set
            {
                _max = value;
            }
        }

        private ShowMeter _showMeter;
        /// <summary>
        /// Each change refilters and then rebuilds the graph. The order matters because
        /// UpdateActiveHistoryGraph reads ActiveHistories, and only ShowMeter.One narrows that list
        /// to SelectedMeter.
        /// </summary>
        public ShowMeter ShowMeter
        {
            get
            {
                return _showMeter;
            }
            set
            {
                if (_showMeter != value)
                {
                    _showMeter = value;
                    OnPropertyChanged(nameof(ShowMeter));

                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                }
            }
        }

        private IList<string> _availableMeters = [];

        public IList<string> AvailableMeters
        {
            get => _availableMeters;
            set
            {
                // Compared by reference, so a new list with identical keys still raises the
                // notification; UpdateAvailableMeters always passes a new list.
                if (!ReferenceEquals(_availableMeters, value))
                {
                    _availableMeters = value;
                    OnPropertyChanged(nameof(AvailableMeters));

                    // Picks the first meter only when nothing is selected; a stale selection is
                    // replaced in UpdateAvailableMeters instead.
                    if (_availableMeters.Count > 0 && string.IsNullOrEmpty(SelectedMeter))
                    {
                        SelectedMeter = _availableMeters[0];
                    }
                }
            }
        }

        private string _selectedMeter = string.Empty;
        public string SelectedMeter
        {
            get => _selectedMeter;
            set
            {
                if (_selectedMeter != value)
                {
                    _selectedMeter = value;
                    OnPropertyChanged(nameof(SelectedMeter));

                    // Visibility is set before refiltering because hiding the check history while
                    // CalCheck is shown switches SelectedView to Normal, so the filtering below
                    // already uses the corrected view.
                    CalCheckHistoryVisibility = ShouldShowCalCheckHistory(SelectedMeter) ? Visibility.Visible : Visibility.Hidden;

                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                }
            }
        }

        private string _calHistoryHeader = string.Empty;
        public string CalHistoryHeader
        {
            get => _calHistoryHeader;
            set
            {
                if (_calHistoryHeader != value)
                {
                    _calHistoryHeader = value;
                    OnPropertyChanged(nameof(CalHistoryHeader));
                }
            }
        }

        private string _calCheckHistoryHeader = string.Empty;
        public string CalCheckHistoryHeader
        {
            get => _calCheckHistoryHeader;
            set
            {
                if (_calCheckHistoryHeader != value)
                {
                    _calCheckHistoryHeader = value;
                    OnPropertyChanged(nameof(CalCheckHistoryHeader));
                }
            }
        }

        /// <summary>
        /// Chooses which record type, Normal or CalCheck, is listed and graphed.
        /// </summary>
        private CalibrationType _selectedView = CalibrationType.Normal;
        public CalibrationType SelectedView
        {
            get => _selectedView;
            set
            {
                if (_selectedView != value)
                {
                    _selectedView = value;
                    OnPropertyChanged(nameof(SelectedView)); // Notify the Calibration Type combo box to update
                    OnPropertyChanged(nameof(IsCalView));    // Notify the Calibrate view to update
                    OnPropertyChanged(nameof(IsCalCheckView));    // Notify the Quick Calibrate view to update

                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                }
            }
        }

        public bool IsCalView
        {
            get => CalibrationType.Normal == SelectedView;
            // Setting false assigns SelectedView to itself, which the setter treats as no change,
            // so only a true value switches the view.
            set => SelectedView = value ? CalibrationType.Normal : SelectedView;
        }
        public bool IsCalCheckView
        {
            get => CalibrationType.CalCheck == SelectedView;
            set => SelectedView = value ? CalibrationType.CalCheck : SelectedView;
        }

        bool _isPrm2103 = false;
        /// <summary>
        /// Set by UpdateActiveHistoryGraph: true when any graphed record has spectral data, false
        /// otherwise.
        /// </summary>
        public bool IsPrm2103
        {
            get => _isPrm2103;

            set
            {
                if (_isPrm2103 != value)
                {
                    _isPrm2103 = value;
                    OnPropertyChanged(nameof(IsPrm2103));
                }
            }
        }

        private Visibility _calCheckHistoryVisibility;
        public Visibility CalCheckHistoryVisibility
        {
            get => _calCheckHistoryVisibility;
            set
            {
                // SetProperty notifies only on change, but the check below runs on every
                // assignment, so CalCheck never stays selected while its history is hidden.
                SetProperty(ref _calCheckHistoryVisibility, value, nameof(CalCheckHistoryVisibility));
                if (Visibility.Hidden == _calCheckHistoryVisibility && CalibrationType.CalCheck == SelectedView)
                {
                    SelectedView = CalibrationType.Normal;
                }
            }
        }

        /// <summary>
        /// Nullable in type only; both constructors assign it before use, and the getter asserts it
        /// is non-null.
        /// </summary>
        private CalHistoryModel? _model;
        public CalHistoryModel CalHistoryModel
        {
            get => _model!;
            set => _model = value;
        }

        private ObservableCollection<Calibration> _activeHistories = new();
        public ObservableCollection<Calibration> ActiveHistories
        {
            get => _activeHistories;
            set
            {
                if (_activeHistories != value)
                {
                    _activeHistories = value;
                    if (_activeHistories != null && _activeHistories.Count > 0)
                    {
                        // Selects the first record before notifying, which rebuilds ActiveSpectra.
                        // An empty list assigns nothing, so the previous SelectedHistory stays.
                        SelectedHistory = _activeHistories[0];
                    }
                    OnPropertyChanged(nameof(ActiveHistories));
                }
            }
        }

        private Calibration _selectedHistory = new();
        public Calibration SelectedHistory
        {
            get => _selectedHistory;
            set
            {
                // Null and the current record are ignored, so spectra are rebuilt only for a real
                // change.
                if (null != value && _selectedHistory != value)
                {
                    _selectedHistory = value;
                    OnPropertyChanged(nameof(SelectedHistory));
                    UpdateActiveSpectra();

                    try
                    {
                        // _selectedHistory has been updated so the following property will have the updated data
                        string newMeter = _selectedHistory.MeterModel + " " + _selectedHistory.SerialNumber;
                        // Clearing the flag before assigning matters. The assignment refilters
                        // ActiveHistories, which sets SelectedHistory again, and the cleared flag
                        // stops that nested call from changing the meter. The graph rebuild sets
                        // the flag true again only if that meter has records.
                        if (SelectedMeter != newMeter && firstTimeThru)
                        {
                            firstTimeThru = false;  // This logic is purely for the Pro 617 conversion validation which may be running concurrently with the Cal H tab opening
                            SelectedMeter = newMeter;
                        }
                    }
                    catch (System.NullReferenceException)
                    {
                        // Writes the field directly, with no notification or refiltering, then
                        // recomputes visibility, which for an empty name is Hidden.
                        _selectedMeter = "";
                        CalCheckHistoryVisibility = ShouldShowCalCheckHistory(SelectedMeter) ? Visibility.Visible : Visibility.Hidden;
                    }
                }
            }
        }

        private ObservableCollection<SpectraData> _activeSpectra = new();
        public ObservableCollection<SpectraData> ActiveSpectra
        {
            get => _activeSpectra;
            set
            {
                if (_activeSpectra != value)
                {
                    _activeSpectra = value;
                    OnPropertyChanged(nameof(ActiveSpectra));
                }
            }
        }

        private ObservableCollection<GraphData> _activeHistoryGraph = new();
        public ObservableCollection<GraphData> ActiveHistoryGraph
        {
            get => _activeHistoryGraph;
            set
            {
                if (_activeHistoryGraph != value)
                {
                    _activeHistoryGraph = value;
                    OnPropertyChanged(nameof(ActiveHistoryGraph));
                }
            }
        }

        /// <summary>
        /// Merges incoming records through the model's duplicate check and counts those added. For
        /// example, three records of which one is already stored give a count of 2, which triggers
        /// the refresh and save; a count of 0 leaves the view and the log file untouched.
        /// </summary>
        private void AddCalibrations(IList<Calibration> calibrations)
        {
            int newHistory = 0;
            foreach (var calibration in calibrations)
            {
                if (AddUniqueHistory(calibration))
                {
                    newHistory++;
                }
            }

            // If there are new Calibrations being added
            if (newHistory > 0)
            {
                // Deviations are recomputed on the calling thread, before the UI refresh reads the
                // histories.
                CalHistoryModel.CalculateDeviations();

                // The refresh runs on the UI thread because it replaces bound collections. The
                // save is chained after it with continueOnCapturedContext false, so the file write
                // does not resume on the UI context.
                _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                {
                    UpdateAvailableMeters();
                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                })
                .ContinueWithAsync(() =>
                {
                    CalHistoryModel.SaveLogFile();
                },
                continueOnCapturedContext: false)
                .SafeFireAndForget(false);
            }
        }

        private bool AddUniqueHistory(Calibration cal)
        {
            // Defers the duplicate test to the model; AddCalibrations counts a true result as a
            // new record.
            return CalHistoryModel.AddUniqueHistory(cal, false);
        }

        public Boolean SpectralDataAvailable
        {
            get
            {
                try
                {
                    // True when a record is selected and declares at least one bin; a null record,
                    // or an exception while reading it, gives false.
                    return (null != SelectedHistory && SelectedHistory.Bins > 0);
                }
                catch (Exception)
                {
                    return false;
                }

            }
        }

        /// <summary>
        /// Reads one band level from a record, choosing the full-octave or third-octave index by
        /// the record's bin count. Returns NaN when there is no spectral data, when the bin count
        /// matches neither layout, or when the chosen index lies outside the array, so callers get
        /// NaN instead of an exception.
        /// </summary>
        private static double GetHistorySpectralValue(Calibration calibration, FullOctaveSpectralIndex fullOctaveIndex, ThirdOctaveSpectralIndex thirdOctaveIndex)
        {
            if (null == calibration?.SpectralData || false == calibration.SpectralDataAvailable)
            {
                return double.NaN;
            }

            int spectralIndex;
            if (SlmConstants.FullOctaveBins == calibration.Bins)
            {
                // The enum value is used directly as the array position.
                spectralIndex = (int)fullOctaveIndex;
            }

            else if (SlmConstants.ThirdOctaveBins == calibration.Bins)
            {
                spectralIndex = (int)thirdOctaveIndex;
            }

            else
            {
                return double.NaN;
            }

            if (spectralIndex < 0 || spectralIndex >= calibration.SpectralData.Length)
            {
                return double.NaN;
            }

            return calibration.SpectralData[spectralIndex];
        }

        /// <summary>
        /// Rebuilds the meter list from every stored record, not only those of the current view, so
        /// a meter that has only check records is still listed.
        /// </summary>
        private void UpdateAvailableMeters()
        {
            // Collect all unique meter keys from all histories (not just active ones)
            var allModelSerialKeys = new ObservableCollection<Calibration>(
                CalHistoryModel.CalHistories.Select(h => h))
                .Select(x => x.ModelSerialKey)
                .Distinct();

            // Update AvailableMeters
            var meters = allModelSerialKeys.ToList();
            // Assigning a new list always raises AvailableMeters, and its setter may already pick
            // the first meter when none is selected.
            AvailableMeters = new List<string>(meters);

            // If there are available meters and SelectedMeter is not valid, update SelectedMeter
            if (AvailableMeters.Count > 0 && !AvailableMeters.Contains(SelectedMeter))
            {
                SelectedMeter = AvailableMeters[0];
            }
        }

        /// <summary>
        /// Decides whether a meter key offers the check history: true when the key contains any of
        /// the listed substrings, compared case-insensitively anywhere in the key. Null or empty
        /// gives false.
        /// </summary>
        private static bool ShouldShowCalCheckHistory(string meterName)
        {
            if (string.IsNullOrEmpty(meterName))
            {
                return false;
            }

            return (-1 < meterName.IndexOf("831", StringComparison.OrdinalIgnoreCase)
                || -1 < meterName.IndexOf("821SE", StringComparison.OrdinalIgnoreCase)
                || -1 < meterName.IndexOf("Pro 616", StringComparison.OrdinalIgnoreCase)
                || -1 < meterName.IndexOf("721SE", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds ActiveHistories for the current view and, under ShowMeter.One, for the selected
        /// meter only, then announces the update with the view name.
        /// </summary>
        public void UpdateActiveHistories()
        {
            // Filter and order the histories
            var filteredEnumerable = CalHistoryModel.CalHistories
                .Where(h => h.CalibrationType == SelectedView)
                .OrderBy(h => h.PreampName)
                .OrderByDescending(h => h.CalibrationDate)
                .OrderBy(h => h.ModelSerialKey)
                .AsEnumerable();

            if (ShowMeter.One == ShowMeter)
            {
                // If there's no valid SelectedMeter but the SelectableMeter list isn't empty, then set _selectedMeter to the first meter in that list and, cascade through all the dependent actions
                if (string.IsNullOrEmpty(_selectedMeter) && _availableMeters.Count > 0)
                {
                    // Writes the field instead of the property because the SelectedMeter setter
                    // would call this method again; no SelectedMeter notification is raised here.
                    _selectedMeter = _availableMeters[0];
                    CalCheckHistoryVisibility = ShouldShowCalCheckHistory(SelectedMeter) ? Visibility.Visible : Visibility.Hidden;
                }

                // Further filter the histories
                filteredEnumerable = filteredEnumerable
                    .Where(h => h.ModelSerialKey == SelectedMeter);
            }
            // A new collection always differs from the old one, so the setter runs and selects the
            // first record.
            ActiveHistories = new ObservableCollection<Calibration>(filteredEnumerable.ToList());

            // Sent on every call, even when the list is empty.
            WeakReferenceMessenger.Default.Send(new MessagePayload("CalHistoryListUpdated", SelectedView.ToString()));
        }

        /// <summary>
        /// Rebuilds the band table for SelectedHistory. The current collection is cleared first, so
        /// the view keeps an empty table when no spectral data exists; otherwise it is replaced by
        /// a new collection.
        /// </summary>
        private void UpdateActiveSpectra()
        {
            ActiveSpectra.Clear();

            if (SpectralDataAvailable)
            {
                IList<SpectraData> spectra = new List<SpectraData>();

                // For this bin count the labels are shifted by two: data entry 0 gets the
                // full-octave label at index 2, entry 1 the label at index 3, and so on for Bins
                // entries.
                if (SpartanConstants.ObaBands == SelectedHistory.Bins)
                {
                    ObaBandwidth obaBandwidth = ObaBandwidth.FullOctave;
                    int bins = SelectedHistory.Bins;
                    for (int idx = 0; idx < bins; ++idx)
                    {
                        SpectraData spectraData = new SpectraData();
                        spectraData.Frequency = SlmConstants.GetObaFrequencyLabel(obaBandwidth, idx + 2, LabelFormat.WithHz);
                        spectraData.Level = SelectedHistory.SpectralData[idx];
                        spectra.Add(spectraData);
                    }

                    ActiveSpectra = new ObservableCollection<SpectraData>(spectra);
                }

                else
                {
                    // A bin count equal to the full-octave count uses the full-octave layout, and
                    // any other count uses third octave. The loop length is the layout's constant
                    // bin count, so SpectralData must hold at least that many entries.
                    ObaBandwidth obaBandwidth = SlmConstants.FullOctaveBins == SelectedHistory.Bins ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;
                    int bins = ObaBandwidth.FullOctave == obaBandwidth ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins;
                    for (int idx = 0; idx < bins; ++idx)
                    {
                        SpectraData spectraData = new SpectraData();
                        spectraData.Frequency = SlmConstants.GetObaFrequencyLabel(obaBandwidth, idx, LabelFormat.WithHz);
                        spectraData.Level = SelectedHistory.SpectralData[idx];
                        spectra.Add(spectraData);
                    }

                    ActiveSpectra = new ObservableCollection<SpectraData>(spectra);
                }
            }
        }

        /// <summary>
        /// Builds the graph series for the selected meter from ActiveHistories, oldest first. Sets
        /// both headers and recomputes the offset range behind Minimum and Maximum.
        /// </summary>
        private void UpdateActiveHistoryGraph()
        {
            ActiveHistoryGraph.Clear();

            IList<GraphData> graphData = new List<GraphData>();

            // Filters by SelectedMeter again because ActiveHistories holds every meter when
            // ShowMeter isn't One.
            var sortedHistory = ActiveHistories
                .Where(h => h.ModelSerialKey == SelectedMeter)
                .OrderBy(h => h.CalibrationDate)
                .ToList();

            string calHistoryHeader = string.Empty;
            string calCheckHistoryHeader = string.Empty;
            bool needTwoOrMore = false;

            // Zero records give the no-data text, one gives the need-two-or-more text, and two or
            // more give the history texts, which are format strings filled in with the meter key
            // below.
            switch (sortedHistory.Count)
            {
                case 0:
                    calHistoryHeader = Resources.GIDS_noDataAvailableFor;
                    calCheckHistoryHeader = Resources.GIDS_noDataAvailableFor;
                    break;
                case 1:
                    needTwoOrMore = true;
                    break;
                default:
                    calHistoryHeader = Resources.GIDS_calibrationHistoryFor;
                    calCheckHistoryHeader = Resources.GIDS_calibrationCheckHistoryFor;
                    break;
            }

            // No Calibration History Available
            CalHistoryHeader = string.IsNullOrEmpty(SelectedMeter) ? Resources.GIDS_noDataAvailable : needTwoOrMore ? Resources.GIDS_needTwoOrMore : string.Format(calHistoryHeader, SelectedMeter);
            CalCheckHistoryHeader = string.IsNullOrEmpty(SelectedMeter) ? Resources.GIDS_noDataAvailable : needTwoOrMore ? Resources.GIDS_needTwoOrMore : string.Format(calCheckHistoryHeader, SelectedMeter);

            IsPrm2103 = false;  // Assume there's no spectral data available from any valid _selectedMeter in _activeHistories.

            // With no records nothing is rebuilt: the graph stays cleared, and _min, _max and
            // firstTimeThru keep their earlier values.
            if (sortedHistory.Count > 0)
            {
                // The range is reset so only this meter's offsets count; offsets of 0.12, -0.05
                // and 0.30 leave _min at -0.05 and _max at 0.30.
                _min = 10000.0;
                _max = -10000.0;
                foreach (var history in sortedHistory)
                {
                    GraphData thisGraphData = new GraphData();
                    thisGraphData.Preamp = history.PreampType;
                    // CalibrationDate is stored as seconds after SlmConstants.Epoch, for example
                    // 86400 gives one day after the epoch.
                    thisGraphData.CalibrationDate = SlmConstants.Epoch.AddSeconds(history.CalibrationDate);
                    thisGraphData.CalibrationOffset = history.CalibrationOffset;
                    thisGraphData.StandardLevel = history.CalibrationLevel;
                    thisGraphData.MeasuredLevel = history.CalibrationScale;
                    // NaN means no spectral value at this date; only records with spectral data
                    // overwrite these values below.
                    thisGraphData.X1 = double.NaN;
                    thisGraphData.X2 = double.NaN;
                    thisGraphData.X3 = double.NaN;
                    thisGraphData.X4 = double.NaN;
                    thisGraphData.X5 = double.NaN;
                    if (thisGraphData.CalibrationOffset < _min)
                    {
                        _min = thisGraphData.CalibrationOffset;
                    }
                    if (thisGraphData.CalibrationOffset > _max)
                    {
                        _max = thisGraphData.CalibrationOffset;
                    }

                    if (history.SpectralDataAvailable)
                    {
                        // One record with spectral data is enough to set the flag for the whole
                        // graph.
                        IsPrm2103 = true;
                        thisGraphData.X1 = GetHistorySpectralValue(history, FullOctaveSpectralIndex.F2000, ThirdOctaveSpectralIndex.F2000);
                        thisGraphData.X2 = GetHistorySpectralValue(history, FullOctaveSpectralIndex.F8000, ThirdOctaveSpectralIndex.F8000);
                        thisGraphData.X3 = GetHistorySpectralValue(history, FullOctaveSpectralIndex.F22000, ThirdOctaveSpectralIndex.F22000);
                        thisGraphData.X4 = GetHistorySpectralValue(history, FullOctaveSpectralIndex.F44000, ThirdOctaveSpectralIndex.F44000);
                        // The fifth series uses different bands: 88 kHz for full octave and
                        // 71 kHz for third octave.
                        thisGraphData.X5 = GetHistorySpectralValue(history, FullOctaveSpectralIndex.F88000, ThirdOctaveSpectralIndex.F71000);
                    }
                    graphData.Add(thisGraphData);
                }

                ActiveHistoryGraph = new ObservableCollection<GraphData>(graphData);

                firstTimeThru = true;   // Always reset the above to true when a history graph update has at least one calibration history

            }
        }

        /// <summary>
        /// Allows SelectedHistory to change SelectedMeter only once per graph rebuild; the
        /// SelectedHistory setter clears it and UpdateActiveHistoryGraph sets it again.
        /// </summary>
        private bool firstTimeThru = true;

        #region IDisposable

        private bool _isDisposed;
        private readonly IDispatcherHelper _dispatcherHelper;

        public override bool IsDisposed
        {
            get => _isDisposed;
            set => _isDisposed = value;
        }

        /// <summary>
        /// Clears the bound collections only on the first call with disposing true. Later calls
        /// skip that step, but every call still reaches base.Dispose through the finally block,
        /// which also runs if clearing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _activeHistories.Clear();
                        _activeSpectra.Clear();
                        _activeHistoryGraph.Clear();
                    }

                    IsDisposed = true;
                }
            }

            finally
            {
                base.Dispose(disposing);
            }

            return;
        }

        #endregion


    }
}
