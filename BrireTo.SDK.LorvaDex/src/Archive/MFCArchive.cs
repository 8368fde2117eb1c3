using System;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Archive;

/// <summary>
/// A read-only archive for files written in the MFC CArchive layout. The constructor rejects Store.
/// </summary>
public class MfcArchive : Archive
{
    #region Constructors

    public MfcArchive(Stream stream, ArchiveOp op)
        : base(stream, op)
    {
        if (ArchiveOp.Store == op)
            throw new NotImplementedException("Writing to MFC compatible serialization is not supported.");
    }

    #endregion

    #region Methods

    /// <summary>
    /// Reads a System.Decimal value.
    /// </summary>
    /// <param name="d"></param>
    public override void Read(out decimal d)
    {
        // The layout is a status int followed by the currency's high and low halves. Any status
        // other than Valid reads as 0.
        Read(out int n);
        Read(out int n2);
        Read(out uint m);

        if (n != 0)
        {
            d = new decimal();
            return;
        }

        // n2 is the high 32 bits and m is the low 32 bits. For example, n2=1 and m=0 gives
        // 4294967296, which is 429496.7296 as currency.
        long l = MakeInt64(n2, (int)m);
        d = decimal.FromOACurrency(l);
    }

    /// <summary>
    /// Reads an int and interprets it as a bool (int != 0).
    /// </summary>
    /// <param name="b"></param>
    public override void Read(out bool b)
    {
        // The bool is stored as a 4-byte int, and any nonzero value reads as true.
        Read(out int n);
        if (n == 0)
            b = false;
        else
            b = true;
    }

    public void BaseRead(out bool b)
    {
        long pos = Reader.BaseStream.Position;
        base.Read(out b);
    }

    /// <summary>
    /// Reads a date and time.  Makes sure that is completely compatible
    /// with the MFC COleDateTime.
    /// </summary>
    /// <param name="dt"></param>
    public override void Read(out DateTime dt)
    {
        // The uint is a status that uses the OleDateTimeStatus values. Null (2) and Invalid (1)
        // map to the OLE epoch, not to DateTime.MinValue.
        Read(out uint u);
        Read(out double d);
        dt = DateTime.FromOADate(d);

        // If we have Null or Invalid as the status, then need to set the
        // date time to something like DateTime.MinValue.  If we don't do this,
        // the date time will not be DateTime.MinValue.
        if (2 == u || 1 == u)
            dt = DateTime.FromOADate(0.0);
    }

    /// <summary>
    /// The same layout as the DateTime read, but Null or Invalid yields null. The status is still
    /// read before the double, so the stream stays aligned.
    /// </summary>
    public void Read(out DateTime? dt) // nullable
    {
        Read(out uint u);
        Read(out double d);
        dt = DateTime.FromOADate(d);

        // If we have Null or Invalid as the status, then need to set the
        // date time to something like DateTime.MinValue.  If we don't do this,
        // the date time will not be DateTime.MinValue.
        if (2 == u || 1 == u)
            dt = null;
    }

    public void Read(out CTime ct)
    {
        ct = new CTime();

        long pos = Reader.BaseStream.Position;
        // A 4-byte value comes before the 8-byte time and is discarded.
        Read(out uint u);
        Read(out long l);

        ct.Time = l;
    }

    public override void Read(out string s)
    {
        s = MfcCStringReader.ReadCString(Reader);
    }

    public static long MakeInt64(int l1, int l2)
    {
        var hi = (uint)l1;

        // Masking keeps the low half's sign from spreading into the high 32 bits.
        return (long)(((ulong)hi & 0xFFFFFFFF) << 32 | ((uint)l2 & 0xFFFFFFFF));
    }
    #endregion
}

/// <summary>
/// Decodes the MFC CString length-prefix scheme described below.
/// </summary>
public static class MfcCStringReader
{
    /// <summary>
    ///     MFC CString serializes as 
    ///     1 or 2 bytes length prefix, and buffer contents appended in sequence
    ///     length is in elements 
    /// </summary>

    public static string ReadCString(BinaryReader reader)
    {
        var cstr        = "";
        int cStringBinWordWidth = 1;
        uint cStringLength      = ReadStringLength(reader);

        // the string can't be empty since the actual bin-width is 1..
        // FFFE gets returns if bin-width is actually 2
        if (cStringLength == uint.MaxValue)
        {
            cStringBinWordWidth = 1 - cStringBinWordWidth;
            cStringLength       = ReadStringLength(reader);
            
            // there is no need to parse anything else
            if(cStringLength == uint.MaxValue)
                return cstr;
        }

        long numBytes = cStringLength;

        // it's important to separate the 2 lines...
        numBytes += numBytes * (1 - cStringBinWordWidth);

        if (cStringLength > 0)
        {
            // An oversized length, or one past the end of a seekable stream, throws instead of
            // over-allocating.
            if (numBytes > int.MaxValue
                || (reader.BaseStream.CanSeek && numBytes > reader.BaseStream.Length - reader.BaseStream.Position))
                throw new InvalidDataException("String length exceeds the remaining archive data.");

            // if we read 200, we actually read 200 chars which is actually 400 bytes
            byte[] bytes = reader.ReadBytes((int) numBytes);
            if (bytes.Length < numBytes)
                throw new EndOfStreamException();

            var cStringStream = new System.Text.StringBuilder();

            // depending on the character width
            if (cStringBinWordWidth == 1)
                for (var i = 0; i < cStringLength; i++)
                    cStringStream.Append((char) bytes[i]);
            else
                for (var i = 0; i < cStringLength; i++)
                    cStringStream.Append((char) (bytes[i * 2] + bytes[i * 2 + 1] * 0x100));

            cstr = cStringStream.ToString();
        }

        return cstr;
    }

    /// <summary>
    /// Uses a byte length below 0xFF. If the byte is 0xFF, a ushort follows, and a ushort of 0xFFFF
    /// leads to a full uint. 0xFFFE is returned as the wide-string marker.
    /// </summary>
    private static uint ReadStringLength(BinaryReader reader)
    {
        var b = reader.ReadByte();

        if (b < 0xFF)
            return b;

        var w = reader.ReadUInt16();

        if (w == 0xFFFE) // minus 2
            return uint.MaxValue;

        return w == 0xFFFF ? reader.ReadUInt32() : w;
    }
}
