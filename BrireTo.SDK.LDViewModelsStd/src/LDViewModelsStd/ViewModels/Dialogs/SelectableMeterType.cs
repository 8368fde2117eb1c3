/*
 * Holds one selectable meter-type choice: a checked flag and display name that raise change
 * notifications through RaiseAndSetIfChanged, plus the MeterType it stands for, which raises none.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;

using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    /// <summary>
    /// These classes are for selecting Meter Types
    /// </summary>
    public class SelectableMeterType : ReactiveObservableBase
    {
        bool _selected;
        string? _name;

        public bool Selected
        {
            get => _selected;
            set => this.RaiseAndSetIfChanged(ref _selected, value);
        }

        public string? Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public MeterType Type { get; set; }
    }
}
