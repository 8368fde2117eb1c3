/*
 * Holds up to nine file paths, newest first, and rebuilds the menu's sub-items from them after
 * every change. InsertFile and RemoveFile both match paths case-insensitively. Each rebuild
 * attaches new click handlers that raise MenuClick with the stored path.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// The File menu's recent-files entry: one sub-item per file, newest first; clicking one raises
    /// <see cref="MenuClick"/> with its path. A file that fails to open is taken out with
    /// <see cref="RemoveFile"/>.
    /// </summary>
    public class RecentFileList : MenuItem
    {
        public const int MaxNumberOfFiles = 9;

        public class MenuClickEventArgs : EventArgs
        {
            public MenuClickEventArgs(string filepath) => Filepath = filepath;
            public string Filepath { get; }
        }

        public event EventHandler<MenuClickEventArgs>? MenuClick;

        private readonly List<string> _files = new();

        public RecentFileList()
        {
            Header = "_Recent Files";
            Refresh();
        }

        public IReadOnlyList<string> Files => new ReadOnlyCollection<string>(_files);

        public void InsertFile(string filepath)
        {
            // Removing any case-insensitive match first moves a reopened file to the top instead
            // of listing it twice.
            _files.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase));
            _files.Insert(0, filepath);
            // Example: a tenth distinct file makes Count 10, and the oldest entry, at index 9, is
            // dropped.
            if (_files.Count > MaxNumberOfFiles)
                _files.RemoveRange(MaxNumberOfFiles, _files.Count - MaxNumberOfFiles);
            Refresh();
        }

        public void RemoveFile(string filepath)
        {
            _files.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase));
            Refresh();
        }

        private void Refresh()
        {
            Items.Clear();
            for (int i = 0; i < _files.Count; i++)
            {
                var path = _files[i];
                // The underscore makes the one-based number the item's access key; the header
                // shows only the file name, and the tooltip shows the full path.
                var item = new MenuItem { Header = $"_{i + 1} {Path.GetFileName(path)}", ToolTip = path };
                item.Click += (s, e) => MenuClick?.Invoke(this, new MenuClickEventArgs(path));
                Items.Add(item);
            }
            IsEnabled = _files.Count > 0;
        }
    }
}
