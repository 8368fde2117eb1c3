/*
 * A bindable list entry with an id, a numeric value, a description and a selection flag, and each
 * property raises change notifications through ReactiveUI.
 */
using BrireTo.SDK.LorvaDex.Extension;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SelectableItem : ReactiveObject
    {
        private int _id;
        private int _itemValue;
        private string _itemDescription;
        private bool _isSelected;

        public int Id
        {
            get => _id;
            // RaiseAndSetIfChanged stores the value and raises a notification only when the value
            // differs, so setting the current value again fires nothing.
            set => this.RaiseAndSetIfChanged(ref _id, value);
        }

        public int ItemValue
        {
            get => _itemValue;
            set => this.RaiseAndSetIfChanged(ref _itemValue, value);
        }

        public string ItemDescription
        {
            get => _itemDescription;
            set => this.RaiseAndSetIfChanged(ref _itemDescription, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }
}
