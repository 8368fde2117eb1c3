/*
 * Sorts upload entries into three groups, Available, Ready and Completed, and moves them between
 * the groups as meters come and go. ProcessFolder builds one Available entry for each matching
 * options file in a folder. MeterAvailabilityChanged events from the device container move entries
 * to Ready when their meter connects and back to Available when it drops. An entry moves from
 * Ready to Completed when its InProgress falls to false. Every move goes through MoveMeter, which
 * removes the entry from one group before adding it to the other, so each entry sits in one group
 * at a time. Dispose removes the event handler and the InProgress subscriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;

namespace RalmeVia
{
    public class MultiMeterOptionsUploaderViewModel : ReactiveObservableBase
    {
        public ObservableUploadCollection Completed { get; set; } = new ObservableUploadCollection { Name = "Completed Uploads" };
        public ObservableUploadCollection Ready { get; set; } = new ObservableUploadCollection { Name = "Meters Ready for Upload", IsExpanded = true };
        public ObservableUploadCollection Available { get; set; } = new ObservableUploadCollection { Name = "Available Options Files" };

        private IDeviceContainer _deviceContainer;
        public IDeviceContainer DeviceContainer
        {
            get => _deviceContainer;
            set => this.RaiseAndSetIfChanged(ref _deviceContainer, value);
        }

        /// <summary>
        /// When true, MeterCompleted moves each finished file into a Completed subfolder beside it.
        /// </summary>
        bool _archiveCompletedOptions;
        public bool ArchiveCompletedOptions
        {
            get => _archiveCompletedOptions;
            set => this.RaiseAndSetIfChanged(ref _archiveCompletedOptions, value);
        }

        /// <summary>
        /// Holds the InProgress subscriptions made in ProcessFolder; Dispose releases them all
        /// together.
        /// </summary>
        CompositeDisposable _disposable = new CompositeDisposable();

        public MultiMeterOptionsUploaderViewModel(IDeviceContainer deviceContainer)
        {
            DeviceContainer = deviceContainer;
            // The matching unsubscribe is in Dispose, called when the window closes.
            DeviceContainer.MeterAvailabilityChanged += DeviceContainer_MeterAvailabilityChanged;
            this.WhenActivated(OnActivated);
        }

        private void DeviceContainer_MeterAvailabilityChanged(object sender, MeterAvailabilityChangedEventArgs e)
        {
            var conn = e.MeterViewModel?.Model?.Connection;
            switch (e.Type)
            {
                case ConnectionAggregationType.LostConnection:
                {
                    var op = Ready.Where(r => r.ModelKey == e.MeterViewModel.Model.ModelKey).FirstOrDefault();
                    // A null op gives null rather than false, so no match means no move; an entry
                    // in the middle of an upload also stays in Ready.
                    if (op?.InProgress == false)
                    {
                        MeterLost(op.ModelKey); //put it back in available list
                    }
                }
                    break;
                case ConnectionAggregationType.FoundConnection:
                {
                    var op = Available.Where(r => r.ModelKey == e.MeterViewModel.Model.ModelKey).FirstOrDefault();
                    // The two meter families checked here become ready only over BLE; a found
                    // meter with no Available entry is ignored.
                    if (conn.MeterType.Is730() || conn.MeterType.IsSpartanX21())
                    {
                        //MeterX requires bluetooth
                        if ((conn.ConnectionType == ConnectionType.BLE) && (op != null))
                        {
                            // The result cannot be null, because the same key was just found in
                            // Available; the live view model gives Upload its target.
                            var om = MeterReady(op.ModelKey); //put loop in ready list
                            om.MeterViewModel = e.MeterViewModel;
                        }

                    }
                    else
                    {
                        // Relies on the enum order: only connection types declared after Offline
                        // count as a usable link.
                        if (conn.ConnectionType > ConnectionType.Offline)
                        {
                            //other meter 
                            var om = Available.Where(r => r.ModelKey == e.MeterViewModel.Model.ModelKey).FirstOrDefault();
                            // Any other meter type moves to Ready on any connection type ordered
                            // above Offline.
                            if (om != null) //put it in the ready list
                            {
                                var o = MeterReady(om.ModelKey);
                                o.MeterViewModel = e.MeterViewModel;
                            }
                        }

                    }
                }
                    break;
                // Change events are handled only for the two BLE-only families: switching to BLE
                // readies the entry, and switching away from BLE returns an idle Ready entry to
                // Available.
                case ConnectionAggregationType.ChangeConnection:
                    if (conn != null)
                    {
                        if (conn.MeterType.Is730() || conn.MeterType.IsSpartanX21())
                        {
                            //MeterX requires bluetooth
                            if (conn.ConnectionType == ConnectionType.BLE)
                            {
                                //look in available first
                                var op = Available.Where(r => r.ModelKey == e.MeterViewModel.Model.ModelKey).FirstOrDefault();
                                if (op != null) //move it to ready
                                {
                                    var m = MeterReady(op.ModelKey);
                                    m.MeterViewModel = e.MeterViewModel;
                                }
                            }
                            else
                            {
                                //look in ready first
                                var op = Ready.Where(r => r.ModelKey == e.MeterViewModel.Model.ModelKey).FirstOrDefault();
                                if (op != null) //move it to available
                                {
                                    MeterLost(op.ModelKey);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        private void OnActivated(IDisposable disposable)
        {
        }


        /// <summary>
        /// Each run adds new entries without checking existing ones, so processing the same folder
        /// twice gives two entries with the same ModelKey.
        /// </summary>
        public void ProcessFolder(string path)
        {
            // The pattern is not anchored at the start: for "AB12-0042 v2.opt", group 1 is "AB12"
            // (text before the first dash), group 2 is "0042" (stops at the space), .* takes "
            // v2", and group 3 is "opt".
            var re = new Regex(@"([^-]+)-([^\.\- ]+).*\.(op[^\.]+)$");
            foreach (var file in Directory.EnumerateFiles(path))
            {
                var m = re.Match(Path.GetFileName(file));
                if (m.Success)
                {
                    var op = new OptionsUploadDetails();
                    op.Activator.Activate();
                    // The extension picks the meter type: "ophvm2" is fixed to HVM200, the other
                    // listed extensions derive the type from group 1, and any other extension
                    // skips the file without adding an entry.
                    switch (m.Groups[3].Value)
                    {
                        case "ophvm2":
                            op.MeterType = MeterType.HVM200;
                            break;
                        case "opt":
                            op.MeterType = m.Groups[1].Value.GetMeterTypeFromModel();
                            break;                        
                        case "op831c":
                            op.MeterType = m.Groups[1].Value.GetMeterTypeFromModel();
                            break;
                        case "op730":
                            op.MeterType = m.Groups[1].Value.GetMeterTypeFromModel();
                            break;
                        case "opx21":
                            op.MeterType = m.Groups[1].Value.GetMeterTypeFromModel();
                            break;
                        default:
                            continue;

                    }
                    // The key always uses the type derived from group 1 together with the serial
                    // in group 2, even where the switch fixed MeterType to HVM200.
                    op.ModelKey = MeterKeyProvider.GetMeterKey(m.Groups[1].Value.GetMeterTypeFromModel(), m.Groups[2].Value);
                    op.FilePath = file;
                    // With no match, FirstOrDefault yields a default pair whose Value is null.
                    // Every new entry starts in Available with IsPresent false, even when its
                    // meter is already connected, until an availability event moves it.
                    var meter = _deviceContainer.ViewModelDictionary.Where(pair => pair.Value.Model.Connection.ModelKey == op.ModelKey).FirstOrDefault();
                    op.MeterViewModel = meter.Value; //if there is one
                    // WhenAnyValue also emits the current false on subscribe; that first value
                    // is skipped. Later, every drop of
                    // InProgress to false moves the item from Ready to Completed.
                    op.WhenAnyValue(d => d.InProgress).Skip(1).Subscribe(b =>
                    {
                        if (b == false)
                        {
                            MeterCompleted(op.ModelKey);
                        }

                    }).DisposeWith(_disposable);

                    Available.Add(op);
                }
            }
        }

        /// <summary>
        /// Moves the first Available entry with this key to Ready and marks it present; returns
        /// null when there is none.
        /// </summary>
        public OptionsUploadDetails MeterReady(string modelKey)
        {
            var om = MoveMeter(Available, Ready, a => a.ModelKey == modelKey);
            if (om != null)
            {
                om.IsPresent = true;
            }

            return om;
        }

        public void MeterLost(string modelKey)
        {
            // The InProgress test keeps an entry that is uploading in Ready even after its meter
            // drops.
            var op = MoveMeter(Ready, Available, a => a.ModelKey == modelKey && (a.InProgress == false)); //if not already being uploaded
            if (op != null)
            {
                op.IsPresent = false;
            }
        }

        /// <summary>
        /// Example with archiving on: "dir/A-1.opt" moves to "dir/Completed/A-1.opt". File.Move
        /// throws if that name already exists, and by then the entry is already in Completed.
        /// </summary>
        public void MeterCompleted(string modelKey)
        {
            var op = MoveMeter(Ready, Completed, a => a.ModelKey == modelKey);
            if (op != null)
            {
                if (ArchiveCompletedOptions)
                {
                    //move completed files to subfolder
                    var path = Path.Combine(Path.GetDirectoryName(op.FilePath), "Completed");
                    Directory.CreateDirectory(path);
                    var newname = Path.Combine(path, Path.GetFileName(op.FilePath));
                    File.Move(op.FilePath, newname);
                    op.FilePath = newname;
                }

                // When this is reached from the InProgress subscription, the value is already
                // false, so no change is raised.
                op.InProgress = false;
            }
        }

        /// <summary>
        /// Marks an idle Ready entry as uploading; when InProgress later falls to false, the
        /// subscription completes it.
        /// </summary>
        public void MeterInProgress(string modelKey)
        {
            var op = Ready.FirstOrDefault(a => a.ModelKey == modelKey && (a.InProgress == false));
            if (op != null)
            {
                op.InProgress = true;
            }
        }

        /// <summary>
        /// Moves only the first match and returns it, or returns null and leaves both groups
        /// unchanged.
        /// </summary>
        private static OptionsUploadDetails MoveMeter(ObservableUploadCollection from, ObservableUploadCollection to, Func<OptionsUploadDetails, bool> predicate)
        {
            var o = from.Where(predicate).FirstOrDefault();
            if (o != null)
            {
                from.Remove(o);
                to.Add(o);
            }
            return o;
        }

        protected override void Dispose(bool disposing)
        {
            DeviceContainer.MeterAvailabilityChanged -= DeviceContainer_MeterAvailabilityChanged;
            _disposable.Dispose();
            base.Dispose(disposing);
        }
    }
}
