/*
 * Gives a group of upload entries a Name and an IsExpanded flag; changing the flag raises
 * PropertyChanged through the collection's own notification, so bound views follow the toggle.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.Generic;

namespace RalmeVia
{
    public class ObservableUploadCollection : ObservableCollection<OptionsUploadDetails>
    {
        public string Name { get; set; }

        bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set => RaiseAndSetIfChanged(ref _isExpanded, value);
        }

        /// <summary>
        /// Raises the event only when the value actually changes, using the calling property's
        /// name.
        /// </summary>
        protected void RaiseAndSetIfChanged<T>(ref T field, T value, [CallerMemberName] string name = null) where T : IEquatable<T>
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }
    }
}
