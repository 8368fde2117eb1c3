/*
 * Presents a window of length bytes, starting at a given offset in another stream, as a read-only
 * stream whose positions run from zero. A file source is reopened by name for shared reading and
 * addressed with _start added. Any other source has the window copied into a private memory
 * stream, so its offsets start at zero. Read moves the underlying stream to the window position
 * through Seek before each read and clamps the read to the window. After disposal the source is
 * null, so Read, Seek and SetLength throw ObjectDisposedException.
 */
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class SubStream : Stream
{
    private Stream? _source;
    private long _start;
    private long _length;
    private long _position;
    private bool _isDisposed;

    public SubStream(Stream? source, long start, long length)
    {
        // I not sure if this is important or not, but some of the
        // operations like seek behave more consistent with a file stream
        if(source is FileStream fileStream)
            _source = new FileStream(fileStream.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        else
        {
            MemoryStream newStream = new MemoryStream();

            if (source != null)
            {
                source.Seek(start, SeekOrigin.Begin);
                // Copies at most length bytes from start, and the number actually copied becomes
                // the window length, so a source shorter than start + length yields a shorter
                // window.
                length = source.CopyBytesTo(newStream, (int) length);
                // Puts the caller's stream back at the window start after the copy moved it.
                source.Seek(start, SeekOrigin.Begin);
            }
            else
                length = 0;

            _source = newStream;
            start = 0; // the start of this subset will be handled by the memory stream
        }

        _start = start;
        _length = length;
    }

    public override bool CanRead => _source?.CanRead ?? false;
    public override bool CanSeek => _source?.CanSeek ?? false;
    public override bool CanWrite => _source?.CanWrite ?? false;
    public override long Length => _length;
    public long Offset => _start;

    public override int ReadTimeout => int.MaxValue;

    public override long Position
    {
        get => _position;
        set
        {
            _position = value;
            if (_source != null)
            {
                // Make sure _start + _position >= 0
                long position = _start + _position;
                _source.Position = position >= 0 ? position : 0;
            }
        }
    }

    public override void Flush()
    {
        _source?.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int result = 0;
        if (_source != null)
        {
            // Moves the underlying stream to _start + _position first. The constructor leaves the
            // memory copy at its end, and the reopened file starts at zero.
            Seek(0, SeekOrigin.Current);
            // Clamps the read to the bytes left in the window: with length 50, position 45 and
            // count 20, at most 5 bytes are read. A position past the end gives a non-positive
            // count, so the method returns 0.
            count = (int)Math.Min(count, _length - _position);
            if (count > 0)
            {
                result = _source.Read(buffer, offset, count);
                _position += result;
            }
        }
        else
            throw new ObjectDisposedException(nameof(SubStream));
        return result;
    }

    private long ResovleToAbsoluteSeek(long offset, SeekOrigin origin)
    {
        switch (origin)
        {
            case SeekOrigin.Current:
                offset += _position;
                break;
            case SeekOrigin.End:
                offset += _length;
                break;
        }

        return offset;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        long result = 0;
        if (_source != null)
        {
            // all seeks are relative to our subset
            offset = ResovleToAbsoluteSeek(offset, origin);
            // _position keeps the requested value even when it lies outside the window.
            _position = offset;

            // For a target inside the window, the underlying stream goes to target + _start and
            // the window-relative position is returned. With _start 100 and _position 5, Seek(10,
            // Current) puts the source at 115 and returns 15.
            if (_position > _length)
                result = _source.Seek(_length - _position, SeekOrigin.End) - _source.Length + _length;
            else if (_position < 0)
                result = _source.Seek(_start, SeekOrigin.Begin);
            else
                result = _source.Seek(offset + _start, SeekOrigin.Begin) - _start;
        }
        else
            throw new ObjectDisposedException(nameof(SubStream));
        return result;
    }

    public override void SetLength(long value)
    {
        if (_source != null)
        {
            // Only growth is applied: a value that fits within the source leaves both the source
            // and _length unchanged.
            if (value + _start > _source.Length)
            {
                // _source is re-sized
                _source.SetLength(value + _start);
                _length = value;
            }
        }
        else
            throw new ObjectDisposedException(nameof(SubStream));
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException("Currently cannot write to a SubStream");
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // The source is released only while it still reports CanRead; otherwise it
                    // stays referenced.
                    if (_source?.CanRead ?? false)
                    {
                        _source?.Dispose();
                        _source = null;
                    }
                }

                _isDisposed = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
}
