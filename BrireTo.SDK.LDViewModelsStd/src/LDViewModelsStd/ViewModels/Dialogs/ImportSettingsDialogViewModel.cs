/*
 * Holds the state of a dialog that lets the user pick which meter types to import from a named
 * file. The constructors fill AvailableMeterTypes with one selectable entry per type, with only
 * the first pre-selected. ImportCommand stays enabled while at least one entry is selected.
 * ImportCommand and CancelCommand each set DialogResult to true or false and return it. Dispose
 * releases the owned disposables once.
 */
using DynamicData;
using DynamicData.Binding;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.MimeMex.Properties;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows.Input;
using System.Reactive.Linq;
using System.Collections.ObjectModel;
using BrireTo.SDK.LDDialogServiceStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    public class ImportSettingsDialogViewModel : ReactiveObservableBase
    {
        private string _fileName;
        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            set => this.RaiseAndSetIfChanged(ref _dialogResult, value);
        }

        public string FileName
        {
            get => _fileName;
            set => this.RaiseAndSetIfChanged(ref _fileName, value);
        }

        private CompositeDisposable? _disposables;

        public ObservableCollection<SelectableMeterType> AvailableMeterTypes
        {
            get => _availableMeterTypes;
            set => this.RaiseAndSetIfChanged(ref _availableMeterTypes, value);
        }

        public ICommand ImportCommand { get; }
        public ICommand CancelCommand { get; }

        private bool _isDisposed;
        private ObservableCollection<SelectableMeterType> _availableMeterTypes = new ObservableCollection<SelectableMeterType>();

        public ImportSettingsDialogViewModel()
        {
            // The can-execute stream watches the collection instance held when this runs.
            // AutoRefresh re-emits whenever an item's Selected changes, ToCollection takes a
            // snapshot, and Any decides the result. For example, three entries with only the first
            // selected give true, unselecting it gives false, and an empty list gives false.
            ImportCommand = ReactiveCommand.Create(() =>
            {
                DialogResult = true;
                return DialogResult;
            },
            AvailableMeterTypes
                .ToObservableChangeSet()
                .AutoRefresh(t => t.Selected)
                .ToCollection()
                .Select(t => t.Any(i => i.Selected)));

            CancelCommand = ReactiveCommand.Create(() =>
            {
                DialogResult = false;
                return DialogResult;
            });
        }

        public ImportSettingsDialogViewModel(string fileName, IEnumerable<MeterType> types)
            : this()
        {
            // Only the first type in the sequence starts selected, so import is enabled from the
            // start whenever types is not empty.
            bool first = true;
            // Written to the field rather than the property, so no change notification is raised
            // during construction.
            _fileName = fileName;

            // Only this constructor creates the container; after the parameterless one it stays
            // null, which Dispose allows for with the null-conditional call.
            _disposables = new CompositeDisposable();

            foreach (var type in types)
            {
                var meterType = new SelectableMeterType() { Name = type.GetDisplayString(), Selected = first, Type = type };
                meterType.Activator.Activate();

                _availableMeterTypes.Add(meterType);
                first = false;
            }
        }

        /// <summary>
        /// The cast makes the chained call bind to the IEnumerable overload instead of back to this
        /// params overload.
        /// </summary>
        public ImportSettingsDialogViewModel(string fileName, params MeterType[] types)
            :this(fileName, (IEnumerable<MeterType>)types)
        {
            
        }

        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The flag makes repeated Dispose calls skip the cleanup, while the base Dispose
                // in finally runs on every call.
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
    }
}
