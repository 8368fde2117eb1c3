using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class FileEventArgs(
) : EventArgs()
{
    public string Message {get; set;} = "";
    public long Position {get; set;}
    public long Size     {get; set;}
    public bool Failed   {get; set;}

    public FileEventCause Cause {get; set;}
}

public class FileWriteEventArgs(
) : FileEventArgs()
{
    public long Written {get; set;}
}

public class FileReadEventArgs(
) : FileEventArgs()
{
    public int Read {get; set;}
}

/// <summary>
/// A FileStream that can send events when written or read from
/// </summary>
public class NotifyingFileStream : FileStream, INotifyingStream
{
    /// <summary>
    /// Occurs when the stream is read from
    /// </summary>
    public event FileReadEventHandler? NotifyRead;

    /// <summary>
    /// Occurs when the stream is written to
    /// </summary>
    public event FileWriteEventHandler? NotifyWrite;

    /// <summary>
    /// Occurs when the stream is closed
    /// </summary>
    public event FileEventHandler? NotifyClose;

    public bool IsClosed {get; private set;}

    /// <summary>
    /// After Close or Failed the stream reports itself unusable, even though the base object still
    /// exists.
    /// </summary>
    public override bool CanWrite => base.CanWrite && !IsClosed;

    public override bool CanRead => base.CanRead && !IsClosed;

    public override bool CanSeek => base.CanSeek && !IsClosed;

    public NotifyingFileStream(string path, FileMode mode) : base(path, mode)
    {}

    public NotifyingFileStream(string path, FileMode mode, FileAccess access) : base(path, mode, access)
    {}

    public NotifyingFileStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, mode, access, share)
    {}

    public override int Read(byte[] array, int offset, int count)
    {
        // The position is taken before the read, so handlers see where the chunk started.
        var pos    = Position;
        var result = base.Read(array, offset, count);

        NotifyRead?.Invoke(this, new FileReadEventArgs {Position = pos, Read          = result, Size = Length});

        return result;
    }

    /// <summary>
    /// Writes the specified array.
    /// </summary>
    /// <param name="array">The array.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="count">The count.</param>
    public override void Write(byte[] array, int offset, int count)
    {
        var pos = Position;
        base.Write(array, offset, count);

        // Written is measured from the position change rather than from count.
        NotifyWrite?.Invoke(this, new FileWriteEventArgs {Position = pos, Written = Position - pos, Size = Length});
    }

    /// <summary>
    /// Close and dispose of the file stream then notify the closing
    /// </summary>
    public override void Close()
    {
        // The guard makes Close and Failed run once; later calls do nothing and raise no events.
        if (!IsClosed)
        {
            // Position and Length are read before the base close, since they cannot be read after
            // it.
            var pos = Position;
            var len = Length;

            IsClosed = true;

            base.Close();

            NotifyClose?.Invoke(this, new FileEventArgs {Position = pos, Size = len});
        }
    }

    /// <summary>
    /// Close and dispose of the file stream then notify the closing that it was a failed closing
    /// </summary>
    public void Failed(FileEventCause cause = FileEventCause.Failure, string message = "")
    {
        if (!IsClosed)
        {
            var pos = Position;
            var len = Length;

            IsClosed = true;

            base.Close();

            NotifyClose?.Invoke(this, new FileEventArgs {Position = pos, Size = len, Failed = true, Cause = cause, Message = message});

            // A failed file that is still empty is deleted, so no zero-length file is left.
            if (len == 0 && File.Exists(Name))
                File.Delete(Name);
        }
    }
}
