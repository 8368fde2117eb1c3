using System;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Archive;

/// <summary>
/// Wraps a stream with a reader or a writer, never both, chosen by ArchiveOp. Calling the other
/// direction's methods hits a null field.
/// </summary>
public class Archive : IArchive, IDisposable
{
    #region Fields

    private BinaryWriter _writer;
    private BinaryReader _reader;
    private ArchiveOp _op;
    private bool _disposed;

    #endregion Fields

    #region Constructors

    public Archive(Stream stream, ArchiveOp op)
    {
        _op = op;

        if (ArchiveOp.Load == op)
            _reader = new BinaryReader(stream);
        else
            _writer = new BinaryWriter(stream);
    }

    /// <summary>
    /// The finalizer passes false, so the reader and writer are left to their own finalization.
    /// </summary>
    ~Archive()
    {
        // Finalizer calls Dispose(false).
        Dispose(false);
    }

    #endregion Constructors

    /// <summary>
    /// Gets the BinaryWriter used for writing.
    /// </summary>
    protected BinaryWriter Writer
    {
        get => _writer;
        set => _writer = value;
    }

    /// <summary>
    /// Gets the BinaryReader used for reading.
    /// </summary>
    public BinaryReader Reader
    {
        get => _reader;
        set => _reader = value;
    }

    protected ArchiveOp Operation
    {
        get => _op;
        set => _op = value;
    }

    public bool IsStoring()
    {
        return ArchiveOp.Store == _op;
    }

    public bool IsLoading()
    {
        return ArchiveOp.Load == _op;
    }

    #region Write methods

    /// <summary>
    /// Writes a character.
    /// </summary>
    /// <param name="ch"></param>
    public virtual void Write(char ch)
    {
        // A char is stored as a 2-byte Int16, and Read(out char) reads it back as an Int16.
        Writer.Write(unchecked((Int16)ch));
    }

    /// <summary>
    /// Writes a byte.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(byte n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes an unsigned 16-bit integer.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(ushort n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes a signed 16-bit integer.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(short n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes an unsigned 32-bit integer.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(uint n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes a signed 32-bit integer.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(int n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes an unsigned 64-bit integer.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(ulong n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes a signed 64-bit integer.
    /// </summary>
    /// <param name="n"></param>
    public virtual void Write(long n)
    {
        Writer.Write(n);
    }

    /// <summary>
    /// Writes a floating-point real number.
    /// </summary>
    /// <param name="d"></param>
    public virtual void Write(float d)
    {
        Writer.Write(d);
    }

    /// <summary>
    /// Writes a double-width floating-point real number.
    /// </summary>
    /// <param name="d"></param>
    public virtual void Write(double d)
    {
        Writer.Write(d);
    }

    /// <summary>
    /// Writes a System.Decimal value.
    /// </summary>
    /// <param name="d"></param>
    public virtual void Write(decimal d)
    {
        // A decimal is stored as an 8-byte OLE currency with four decimal places, and the base
        // Read reads it back the same way.
        long l = decimal.ToOACurrency(d);
        this.Writer.Write(l);
    }

    /// <summary>
    /// Writes a date and time as its serialized binary value.
    /// </summary>
    /// <param name="dt"></param>
    public virtual void Write(DateTime dt)
    {
        Writer.Write(dt.ToBinary());
    }

    /// <summary>
    /// Writes a bool.
    /// </summary>
    /// <param name="b"></param>
    public virtual void Write(bool b)
    {
        Writer.Write(b);
    }

    /// <summary>
    /// Writes a string.
    /// </summary>
    /// <param name="s"></param>
    public virtual void Write(string s)
    {
        // Written as an Int32 count and then the chars through the writer's encoding. Read(out
        // string) expects the same count prefix.
        Writer.Write(Convert.ToInt32(s.Length));
        Writer.Write(s.ToCharArray());
    }

    public virtual void Write(Guid guid)
    {
        byte[] buffer = guid.ToByteArray();
        // This writes exactly 16 bytes with no prefix, matching the fixed-size read in Read(out
        // Guid).
        Write(buffer);
    }

    public virtual void Write(byte[] buffer)
    {
        Writer.Write(buffer);
    }

    #endregion

    #region Read methods

    public virtual void Read(out string s)
    {
        int n   = 0;
        Read(out n);
        // A negative length, or one past the end of a seekable stream, is rejected before anything
        // is allocated.
        if (n < 0 || (Reader.BaseStream.CanSeek && n > Reader.BaseStream.Length - Reader.BaseStream.Position))
            throw new InvalidDataException("String length exceeds the remaining archive data.");
        char[] buff    = new char[n];
        // The return value is ignored, so a short read leaves trailing '\0' chars in the string.
        Reader.Read(buff, 0, n);

        var builder = new StringBuilder();
        builder.Append(buff);
        s       = builder.ToString();
    }

    public virtual void Read(out byte n)
    {
        n = Reader.ReadByte();
    }

    public virtual void Read(out ushort n)
    {
        n = Reader.ReadUInt16();
    }

    public virtual void Read(out short n)
    {
        n = Reader.ReadInt16();
    }

    public virtual void Read(out uint n)
    {
        n = Reader.ReadUInt32();
    }

    public virtual void Read(out int n)
    {
        n = Reader.ReadInt32();
    }

    public virtual void Read(out ulong n)
    {
        n = Reader.ReadUInt64();
    }

    public virtual void Read(out long n)
    {
        n = Reader.ReadInt64();
    }

    public virtual void Read(out char ch)
    {
        ch = (char)Reader.ReadInt16();
    }

    public virtual void Read(out float d)
    {
        d = Reader.ReadSingle();
    }

    public virtual void Read(out double d)
    {
        d = Reader.ReadDouble();
    }

    public virtual void Read(out decimal d)
    {
        d = decimal.FromOACurrency(Reader.ReadInt64());
    }

    public virtual void Read(out DateTime dt)
    {
        Read(out long n);
        dt = DateTime.FromBinary(n);
    }

    public virtual void Read(out bool b)
    {
        b = Reader.ReadBoolean();
    }

    public virtual void Read(out Guid guid)
    {
        Read(out byte[] buffer, 16);
        guid = new Guid(buffer);
    }

    public virtual void Read(out byte[] buffer, int bufferSize)
    {
        buffer = new byte[bufferSize];
        // A short read is not detected here. Unread bytes stay zero.
        Reader.Read(buffer, 0, bufferSize);
    }

    #endregion

    public virtual void Serialize(IArchive ar)
    {
        // An archive would hand control straight back here, without end.
        if (ar is Archive)
            throw new ArgumentException("An archive cannot be serialized through another archive.", nameof(ar));
        ar.Serialize(this);
    }

    #region IDisposable interface

    /// <summary>
    /// Implement IDisposable.
    /// Do not make this method virtual.
    /// A derived class should not be able to override this method.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        // This object will be cleaned up by the Dispose method.
        // Therefore, you should call GC.SupressFinalize to
        // take this object off the finalization queue
        // and prevent finalization code for this object
        // from executing a second time.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose(bool disposing) executes in two distinct scenarios.
    /// If disposing equals true, the method has been called directly
    /// or indirectly by a user's code. Managed and unmanaged resources
    /// can be disposed.
    /// If disposing equals false, the method has been called by the
    /// runtime from inside the finalizer and you should not reference
    /// other objects. Only unmanaged resources can be disposed.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        // Check to see if Dispose has already been called.
        if (!_disposed)
        {
            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
                // Dispose managed resources.
                _reader?.Dispose();
                _writer?.Dispose();
            }
        }

        // Set even when Dispose runs again, so a repeat call does nothing.
        _disposed = true;
    }
    #endregion
}
