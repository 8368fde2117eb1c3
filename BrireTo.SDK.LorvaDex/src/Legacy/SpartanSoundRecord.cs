/*
 * Wraps a caller-supplied stream for reading sound data. Reads and length queries return 0 when no
 * stream is set or it cannot read or seek.
 */
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy;

public class SpartanSoundRecord
{
    public SpartanSoundRecord(Stream data)
    {
        DataStream = data;
    }

    public Stream? DataStream { get; set; }

    public int ReadBytes(byte[] buffer, int offset, int count)
    {
        // A missing or unreadable stream yields 0, the same value Stream.Read gives at end of
        // data.
        if (DataStream == null || !DataStream.CanRead)
        {
            return 0;
        }

        int result = DataStream.Read(buffer, offset, count);

        return result;
    }

    public int GetLength()
    {
        if (DataStream == null || !DataStream.CanSeek)
        {
            return 0;
        }

        return (int)DataStream.Length;
    }
}
