/*
 * Backs a dialog that lists hidden meters. The constructor copies any given KnownMeterEntry items
 * into HiddenMetersLocal and then starts InitializeAsync, which registers activation handling
 * through WhenActivated. The name, serial and model strings, SelectedItems, and the dialog fields
 * Result, IsModal, Title, Message and ForgetMeter are plain state for a view or caller to read and
 * set; nothing in this class acts on them. Disposal releases the owned CompositeDisposable once
 * and then marks the instance disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{

    // Un hide a hidden meter
    public class UnhideMeterDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        // Fields
        private readonly Task _initialization;

        string _meterName = string.Empty;
        string _serialNumber = string.Empty;
        string _model = string.Empty;
        private CompositeDisposable? _disposables;
        private int _activatedCount;
        /// <summary>
        /// Created with the field, so the constructor body can add entries through
        /// HiddenMetersLocal; the setter can later replace the whole collection.
        /// </summary>
        ObservableCollection<KnownMeterEntry> _hiddenMetersLocal = new ObservableCollection<KnownMeterEntry>();

        /// <summary>
        /// Starts empty, and this class never reads or writes it after creation.
        /// </summary>
        public List<KnownMeterEntry> SelectedItems { get; set; } = new List<KnownMeterEntry>();

        public virtual Task Initialization
        {
            get
            {
                return _initialization;
            }
        }
        async Task InitializeAsync()
        {
            // Task.Delay(0) returns an already completed task, so the method continues
            // synchronously and WhenActivated is registered before the constructor returns.
            await Task.Delay(0);

            this.WhenActivated(async d => await OnActivated(d));
        }

        /// <summary>
        /// Passes null, which the other constructor treats as no items, leaving HiddenMetersLocal
        /// empty.
        /// </summary>
        public UnhideMeterDialogViewModel() : this(null!) { }

        public UnhideMeterDialogViewModel(IEnumerable<KnownMeterEntry>? items)  // Ctor for factory
        {
            _disposables = [];

            // A null sequence is skipped; duplicate entries are added as often as they appear,
            // since nothing checks for them.
            if (items != null)
            {
                foreach (KnownMeterEntry entry in items)
                {                    
                    HiddenMetersLocal.Add(entry);                    
                }
            }

            // Started only after the items are copied; because InitializeAsync finishes
            // synchronously, Initialization is already complete here.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Delegate for built in events that we need to respont to
        /// </summary>
        /// <param name="d">The Diaposable cntainter to bind to</param>
        async Task OnActivated(CompositeDisposable d)
        {
            try
            {

                // Adds an empty dispose action to the activation container d, so it is disposed
                // along with d on deactivation.
                Disposable.Create(() =>
                {
                })
                    .DisposeWith(d);

            }
            catch (Exception ex)
            {
                String msg = ex.Message;
            }

            await Task.FromResult(Task.CompletedTask);
            return;
        }

        /// <summary>
        /// Name of the meter
        /// </summary>
        public String? MeterName
        {
            get { return _meterName; }
            set { this.RaiseAndSetIfChanged(ref _meterName, value); }
        }

        public String? SerialNumber
        {
            get { return _serialNumber; }
            set { this.RaiseAndSetIfChanged(ref _serialNumber, value); }
        }

        public String? Model
        {
            get { return _model; }
            set { this.RaiseAndSetIfChanged(ref _model, value); }
        }

        /// <summary>
        /// List of hidden meters
        /// </summary>
        public ObservableCollection<KnownMeterEntry> HiddenMetersLocal
        {
            get { return _hiddenMetersLocal; }
            set { this.RaiseAndSetIfChanged(ref _hiddenMetersLocal, value); }
        }

        /// <inheritdoc/>
        public Boolean? Result { get; set; }

        /// <inheritdoc/>
        public bool IsModal { get; set; }

        public String? Title { get; set; }

        public string? Message { get; set; }

        public bool ForgetMeter { get; set; }

        #region disposal logic

        bool _isDisposed;

        /// <summary>
        /// Whether or not this instance has been disposed
        /// </summary>
        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        #endregion


        #region dispose logic

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Repeat calls skip the release, but the finally block still runs base.Dispose
                // every time.
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Only an explicit dispose releases the owned disposables; clearing the
                        // field leaves null for any later pass.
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
