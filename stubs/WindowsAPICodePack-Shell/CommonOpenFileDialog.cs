// Stand-in for WindowsAPICodePack-Shell (not served by any registry here): a plain folder/file picker
// that shows nothing and answers Cancel, with only the members the suite calls.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; } = true;
        public string FileName { get; private set; } = string.Empty;

        public CommonFileDialogResult ShowDialog() => CommonFileDialogResult.Cancel;

        public void Dispose() { }
    }
}
