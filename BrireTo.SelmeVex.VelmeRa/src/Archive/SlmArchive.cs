using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BrireTo.SelmeVex.VelmeRa.Archive
{
    /// <summary>
    /// Specialized archive that reads Legacy Slm files from C++ MFC Serialization library (MFC4)
    /// </summary>
    public class MfcArchive : Archive
    {
        /// <summary>
        /// Only Load is supported. Passing Store throws.
        /// </summary>
        public MfcArchive(Stream stream, ArchiveOp op) : base(stream, op)
        {
            if (ArchiveOp.Store == op)
                throw new NotImplementedException("Writing to MFC compatible serialization is not supported.");
        }

        

        /// <summary>
        /// Combine two 32 bit halves into a 64 bit value
        /// </summary>
        /// <param name="l1">The hi value of the 64 bit value</param>
        /// <param name="l2">The lo value of the 64 bit value</param>
        /// <returns></returns>
        public static long MakeInt64(int l1, int l2) { return ((long)l1 << 32) | (uint)l2; }
        
        /// <summary>
        /// Legacy currency layout is an Int32 status, then the high half, then the low half. All 12
        /// bytes are consumed even when the status is not Valid, so the stream stays aligned.
        /// </summary>
        public override void Read(out decimal d)
        {
            int status;
            int mostSignificant;
            uint leastSignificant;
            base.Read(out status);  // 32 bit OLE update status
            base.Read(out mostSignificant); // high half of the 64 bit CURRENCY value
            base.Read(out leastSignificant); // low half of the 64 bit CURRENCY value
            d=0;

            if (status != (int)OleCurrencyStatus.Valid)
                return;

            // The uint cast on the low half stops sign extension. For example, MakeInt64(1, -1)
            // gives 0x1FFFFFFFF.
            long cy = MakeInt64(mostSignificant, (int)leastSignificant);
            d = Decimal.FromOACurrency(cy);
        }
        /// <summary>
        /// A legacy bool takes 4 bytes, and any nonzero value is true.
        /// </summary>
        public override void Read(out bool b)
        {
            Int32 status;
            Read(out status);
            if (status == 0)
            {
                b = false;
            }
            else
            {
                b = true;
            }
        }

        /// <summary>
        /// This reads the one-byte BinaryReader bool instead of the 4-byte legacy form.
        /// </summary>
        public void BaseRead(out bool b)
        {
            long Position = this.Reader.BaseStream.Position;
            base.Read(out b);
        }


        /*
         * read C++ dttm
         */
        public override void Read(out DateTime dt)
        {
            // The layout is a UInt32 status, then an OLE automation double. Invalid or Null is
            // replaced by FromOADate(0).
            UInt32 status;
            Read(out status);

            double d;
            Read(out d);
            dt = DateTime.FromOADate(d);
            
            if (status == (int)OleDateTimeStatus.Invalid | status == (int)OleDateTimeStatus.Null)
                dt = DateTime.FromOADate(0);
        }

        /*
         * read C++ dttm
         */
        public void Read(out DateTime? dt)
        {
            // This uses the same layout as the DateTime read, but Invalid or Null gives null.
            UInt32 status;
            Read(out status);

            double d;
            Read(out d);
            dt = DateTime.FromOADate(d);
            
            if (status == (int)OleDateTimeStatus.Invalid | status == (int)OleDateTimeStatus.Null)
                dt = null;
        }

        /// <summary>
        /// This reads a UInt32 status, then the Int64 time value into ct.Time.
        /// </summary>
        public void Read(out CTime ct)
        {
            ct = new CTime();

            long Position = Reader.BaseStream.Position;
            UInt32 status;
            Read(out status);

            Int64 date;
            Read(out date);
            ct.Time = date;
        }

            //
            // reads CString
            //
        public override void Read(out String s)
        {
            s = MfcCStringReader.ReadCString(Reader);
        }
    }

    public class CTime
    {
        public long Time { get; set; }
    }

    public static class MfcCStringReader
    {
    /// <summary>
    /// Read C++ CString from the archive
    /// </summary>
    /// <param name="reader"></param>
    /// <returns></returns>
        public static string ReadCString(BinaryReader reader)
    {
        string outcome = "";

        // A value of 1 means one byte per char. After a Unicode marker it becomes 0, meaning two
        // bytes per char.
        int wide = 1;
        uint length = ReadStringLength(reader);
        // uint.MaxValue marks the Unicode prefix, and the real length follows. A second marker in
        // a row yields an empty string.
        if (length == uint.MaxValue)
        {
            wide = 1 - wide;
            length = ReadStringLength(reader);
            if (length == uint.MaxValue)
            {
                return outcome;
            }
        }

        uint size = length;
        // The byte count is length for narrow strings and twice length for wide ones. For example,
        // 5 wide chars read 10 bytes.
        size += (uint)(size * (1 - wide));

        if (length != 0)
        {
            var result = reader.ReadBytes((int)size);

            StringBuilder str = new StringBuilder();
            if (wide != 0)
            {
                for (uint i = 0; i < length; ++i)
                {
                    // Each byte becomes the char with the same code, U+0000 to U+00FF.
                    str.Append((char)result[i]);
                }
            }
            else
            {
                for (var i = 0; i < length; i++)
                {
                    // The low byte comes first. For example, bytes 0x41, 0x00 give 'A'.
                    UInt16 tRaw = (UInt16)(result[(i * 2)] + result[(i * 2) + 1] * 256);
                    str.Append((char)tRaw);
                }
            }
            outcome = str.ToString();
        }
        return outcome;
    }

    /// <summary>
    /// A single byte below 0xFF is the length. After 0xFF, a UInt16 of 0xFFFE is the Unicode
    /// marker, 0xFFFF means a UInt32 length follows, and any other value is the length. For
    /// example, FF 2C 01 gives 300.
    /// </summary>
    private static uint ReadStringLength(BinaryReader reader)
    {
        byte lenTest = reader.ReadByte();
        if (lenTest < 0xff)
        {
            return lenTest;
        }

        ushort lenTest2 = (ushort)reader.ReadUInt16();
        if (lenTest2 == 0xfffe)
        {
            return uint.MaxValue;
        }
        else if (lenTest2 == 0xffff)
        {
            return (uint)reader.ReadUInt32();
        }
        else
        {
            return lenTest2;
        }
    }
    }
}
