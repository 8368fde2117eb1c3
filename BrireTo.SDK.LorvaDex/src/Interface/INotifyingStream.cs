/*
 * A stream-like contract with read, write and close calls plus events for close, read and write.
 * Failed takes a cause that defaults to FileEventCause.Failure and a message that defaults to an
 * empty string.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Utilities;

    public interface INotifyingStream
    {
        event FileEventHandler NotifyClose;
        event FileReadEventHandler NotifyRead;
        event FileWriteEventHandler NotifyWrite;
        
        bool CanRead { get; }
        bool CanSeek { get; }
        bool CanWrite { get; }
        bool IsClosed { get; }

        string Name { get; }

        void Close();
        void Failed(FileEventCause cause = FileEventCause.Failure, string message = "");
        int Read(byte[] array, int offset, int count);
        void Write(byte[] array, int offset, int count);
    }
}
