using System.Text;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// Writes a PCM WAV file; the header's length fields are updated on each write, so the file stays
/// valid after every call.
/// </summary>
public class WaveWriter : IDisposable
{
    private Stream? _stream;
    private BinaryWriter _w;
    private BinaryReader _r;
    private bool _disposed;

    public WaveWriter(short nChannels, int sampleRate, short bitDepth, string fileName)
    {
        _stream = File.Open(fileName, FileMode.Create);
        _w = new BinaryWriter(_stream);
        _r = new BinaryReader(_stream);

        _w.Write(Encoding.UTF8.GetBytes(
            "RIFF")); // 1-4 - data is in a RIFF chunk (followed by a 4-byte integer specifying the overall length of the file, followed by RIFF form type)
        // RIFF size counts everything after byte 8: 36 header bytes plus the data.
        _w.Write(36); // 5-8 - length of file, starting here - which will be 36 for an empty data chunk
        _w.Write(Encoding.UTF8.GetBytes("WAVE")); // 9-12 - WAVE RIFF form type
        _w.Write(Encoding.UTF8.GetBytes("fmt ")); // 13-16 - followed by a sub-chunk extracted from the compression on signal, particularly the frequency and tonal quality of the samples
        _w.Write(16); // 17-20 - length of sub-chunk
        _w.Write((short) 1); // 21-22 - PCM is 1, other values indicate compression
        _w.Write(nChannels); // 23-24 - Mono/stereo
        _w.Write(sampleRate); // 25-28 - Sample rate
        // Integer division; a bit depth under 8 gives 0 bytes per second.
        _w.Write(sampleRate * (bitDepth / 8) * nChannels); // 29-32 - Bytes/second
        _w.Write((short) (nChannels * bitDepth / 8)); // 33-34 - Block align
        _w.Write(bitDepth); // 35-36 - bits per sample
        _w.Write(Encoding.UTF8.GetBytes("data")); // 37-40 - Data chunk ID
        _w.Write(0); // 41-44 - Data chunk length (num bytes following)
        _w.Flush();
    }

    public void WriteData(byte[] data, int offset, int count)
    {
        // Nothing is written when count is 0, so the header is left as it is.
        if (count == 0)
            return;

        // The RIFF size sits at offset 4 and the data size at offset 40; both grow by count before
        // the samples are added at the end.
        _stream!.Seek(4, SeekOrigin.Begin);
        int read = _r.ReadInt32();
        read += count;
        _stream.Seek(4, SeekOrigin.Begin);
        _w.Write(read);

        _stream.Seek(40, SeekOrigin.Begin);
        read = _r.ReadInt32();
        read += count;
        _stream.Seek(40, SeekOrigin.Begin);
        _w.Write(read);

        _stream.Seek(0, SeekOrigin.End);
        _w.Write(data, offset, count);
        _w.Flush();
    }

    public void Close()
    {
        if (_stream is not null)
        {
            _stream.Close();
            _stream.Dispose();
            _stream = null;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                Close();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }
}
