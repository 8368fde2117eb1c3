/*
 * Handler signatures for file read, file write and general file events, plus the causes a file
 * event can report.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public delegate void FileReadEventHandler(object sender, FileReadEventArgs e);

    public delegate void FileWriteEventHandler(object sender, FileWriteEventArgs e);

    public enum FileEventCause { Successful, Failure, Canceled, Precondition, DownloadNotAllowed }

    public delegate void FileEventHandler(object sender, FileEventArgs e);
}
