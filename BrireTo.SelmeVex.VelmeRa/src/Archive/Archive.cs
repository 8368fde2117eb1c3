using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SelmeVex.VelmeRa.Archive
{
    /// <summary>
    /// Enum indicating the serialization direction
    /// </summary>
    public enum ArchiveOp
    {
        Load = 0,
        Store = 1
    }

    /// <summary>
    /// Indicates the objects has the ability to serialize between disk and memory.
    /// </summary>
    public interface IArchive
    {
        void Serialize(IArchive ar);
    }

    /// <summary>
    /// Each archive works in one direction only. Load creates only a reader and Store creates only
    /// a writer, so calling the other side's methods dereferences null.
    /// </summary>
    public class Archive : IArchive, IDisposable
    {
        private BinaryWriter _writer;
        private BinaryReader _reader;
        private ArchiveOp _op;

        protected BinaryWriter Writer { get {return _writer;} set {_writer = value;} }
        public BinaryReader Reader { get { return _reader; } set { _reader = value; } }
        protected ArchiveOp Operation { get { return _op; } set { _op = value; } }

        //
        // Constructor
        //
        public Archive(Stream stream,ArchiveOp op)
        {
            _op = op;
            if(op==ArchiveOp.Load)
                _reader = new BinaryReader(stream);
            else
                _writer = new BinaryWriter(stream);
        }

        //
        // Destructor
        //
        ~Archive() { Dispose(false); }

        //
        // Is Loading/Storing
        //
        public bool IsStoring() { return _op == ArchiveOp.Store ? true : false; }
        public bool IsLoading() { return _op == ArchiveOp.Load ? true : false; }

        /// <summary>
        /// Write a value 
        /// </summary>
        /// <param name="n">The value to be stored</param>
        public virtual void Write(char ch)
        {
            // A char is stored as a 16-bit signed value. The bits are kept as they are, so chars
            // above 0x7FFF are stored too.
            Int16 n = unchecked((Int16)ch);
            Writer.Write(n);
        }
        public virtual void Write(byte n) { Writer.Write(n); }
        public virtual void Write(UInt16 n) { Writer.Write(n); }
        public virtual void Write(Int16 n) { Writer.Write(n); }
        public virtual void Write(UInt32 n) { Writer.Write(n); }
        public virtual void Write(Int32 n) { Writer.Write(n); }
        public virtual void Write(UInt64 n) { Writer.Write(n); }
        public virtual void Write(Int64 n) { Writer.Write(n); }
        public virtual void Write(float d) { Writer.Write(d); }
        public virtual void Write(double d) { Writer.Write(d); }
        public virtual void Write(decimal d)
        {
            // A decimal is stored as an OLE currency Int64 scaled by 10,000, so 1.5 is written as
            // 15000. Digits past the fourth decimal place are lost.
            Int64 cy = Decimal.ToOACurrency(d);
            Writer.Write(cy);
        }

        public virtual void Write(DateTime dt)
        {
            // ToBinary keeps the DateTimeKind. FromBinary converts Local values into the reading
            // machine's local zone.
            Writer.Write(dt.ToBinary());
        }

        public virtual void Write(bool b) { Writer.Write(b); }
        public virtual void Write(string s)
        {
            // The layout is an Int32 count of chars, then the chars in the writer's encoding. The
            // count is in chars, not bytes. s must not be null.
            Writer.Write(Convert.ToInt32(s.Length));
            Writer.Write(s.ToCharArray());
        }

        public virtual void Write(Guid guid)
        {
            byte[] data = guid.ToByteArray();
            // A Guid is written as 16 raw bytes with no length prefix. Read(out Guid) expects
            // exactly 16.
            Write(data);
        }

        public virtual void Write(Byte[] buffer)
        {
            // No length prefix is written, so the reader must already know the byte count.
            Writer.Write(buffer);
        }


        /// <summary>
        /// Read a value from the Archive
        /// </summary>
        /// <param name="n">Storage for the value to be read</param>
        public virtual void Read(out string s)
        {
            // This mirrors Write(string): an Int32 char count, then that many chars. A negative
            // count makes the array allocation throw.
            int size = 0;
            Read(out size);

            Char[] ch = new Char[size];
            Reader.Read(ch, 0, size);
            StringBuilder sb = new StringBuilder();
            sb.Append(ch);
            s = sb.ToString();
        }
        public virtual void Read(out byte n) { n = Reader.ReadByte(); }
        public virtual void Read(out UInt16 n) { n = Reader.ReadUInt16(); }
        public virtual void Read(out Int16 n) { n = Reader.ReadInt16(); }
        public virtual void Read(out UInt32 n) { n = Reader.ReadUInt32(); }
        public virtual void Read(out Int32 n) { n = Reader.ReadInt32(); }
        public virtual void Read(out UInt64 n) { n = Reader.ReadUInt64(); }
        public virtual void Read(out Int64 n) { n = Reader.ReadInt64(); }
        /// <summary>
        /// This reads the 16 bits written by Write(char) back as unsigned.
        /// </summary>
        public virtual void Read(out char ch) { ch = (char)Reader.ReadUInt16(); }
        public virtual void Read(out float d) { d = Reader.ReadSingle(); }
        public virtual void Read(out double d) { d = Reader.ReadDouble(); }
        /// <summary>
        /// This is the inverse of Write(decimal): an Int64 currency value divided by 10,000.
        /// </summary>
        public virtual void Read(out decimal d) { d = Decimal.FromOACurrency(Reader.ReadInt64()); }

        public virtual void Read(out DateTime dt)
        {
            Int64 l;
            Read(out l);
            dt = DateTime.FromBinary(l);
        }


        public virtual void Read(out bool b) { b = Reader.ReadBoolean(); }


        public virtual void Read(out Guid guid)
        {
            int size = 16;
            byte[] data = new byte[size];
            Read(out data, size);
            guid = new Guid(data);
        }

        public virtual void Read(out Byte[] buffer, int bufferSize)
        {
            buffer = new byte[bufferSize];
            Reader.Read(buffer, 0, bufferSize);
        }


        /// <summary>
        /// Serailize this Archive to/from Disk. Note: it serialize rest by calling object's serialize function
        /// </summary>
        /// <param name="ar">The archive to be serialized</param>
        public virtual void Serialize(IArchive ar)
        {
            // The object moves its own fields through this archive. It must use the same field
            // order for Load and Store.
            ar.Serialize(this);
        }


        //
        // Dispose
        //
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;
        /// <summary>
        /// Only an explicit Dispose frees the reader or writer, and doing so also closes the
        /// underlying stream. The finalizer path leaves them alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    //
                    // Free all managed resources that this object owns
                    //
                    if (_reader != null) _reader.Dispose();
                    if (_writer != null) _writer.Dispose();
                }

                //
                //Dispose is called already - so don't call again from the finalizer
                //
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// This is the status word read ahead of a legacy currency value. Only Valid yields a nonzero
    /// decimal.
    /// </summary>
    public enum OleCurrencyStatus
    {
        Valid = 0,
        Invalid = 1,
        Null = 2
    }; // the VARIANT status code of a CCurrency object

    public enum OleDateTimeStatus
    {
        Valid = 0,
        Invalid = 1,
        Null = 2
    }; // the VARIANT status code of a COleDateTime object
}
