/*
 * Loads a sound clip from an archive and rebuilds it as an in-memory WAV stream.
 * Serialize(IArchive) passes only MfcArchive instances to the loading overload. That overload
 * reads the first four bytes to choose between a RIFF header, parsed through WaveAudio, and a
 * fixed run of int32 fields. Either path sets the sample layout and DataSize. A new header is then
 * written and the sample bytes are piped into DataStream, which Data reads back.
 */
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.IO;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Class to hold sound data from either Spartan (SpartanSoundRecord_t) or 824 (SoundRecord_t) interval sound files
    /// </summary>
    [Serializable]
    public class SoundRecord : IArchive
    {
        public int NumSamples { get; set; }
        public int Type { get; set; }
        public int SampleRate { get; set; }
        public int NumBitsPerSample { get; set; }
        public int Channels { get; set; }
        public int DataSize { get; set; }
        public int Id { get; set; }
        public AudioFormat Format { get; set; }
        public Stream DataStream { get; set; }
        public byte[] Data
        {
            get
            {
                // The array is sized from the stream's full length but filled from its current
                // position, so each read moves DataStream forward; with no stream the result is
                // empty.
                var data = new byte[DataStream?.Length ?? 0];
                DataStream?.Read(data, 0, data.Length);
                return data;
            }
        }
        public long DataOffset { get; set; }
        public int PreRecord { get; set; }
        public float Gain { get; set; }

        /// <summary>
        /// These defaults stay in place when Serialize receives an archive that is not an
        /// MfcArchive.
        /// </summary>
        public SoundRecord()
        {
            Format = AudioFormat.Unknown;
            NumBitsPerSample = 16;
            SampleRate = 10240;
            Channels = 1;
        }

        /// <summary>
        /// Interface to make SDK non-platform specific - handles Android/iOS differently
        /// </summary>
        /// <param name="ar"></param>
        public void Serialize(IArchive ar)
        {
            // Any other archive type is ignored, so the record keeps its constructor defaults.
            if (ar is MfcArchive androidArchive)
            {
                Serialize(androidArchive);
            }
        }

        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                // Only loading is supported; a storing archive throws.
                throw new NotImplementedException();
            }
            else
            {
                // ar is never null on loading, right?...
                var reader = ar.Reader;
                // wav "RIFF" tags are in big-endian
                var tag = reader.ReadBytes(4);
                if (Encoding.ASCII.GetString(tag) == "RIFF")
                {
                    // Load data from .WAV file
                    WaveAudio.ReadRemainingHeader(reader, out var rate, out var channels, out var sampleSize, out var dataSize);
                    // The integer division comes first: 20480 data bytes at 16 bits give 20480 /
                    // 16 * 8 = 10240, and a sample size of zero throws DivideByZeroException.
                    NumSamples = dataSize / sampleSize * 8;
                    Type = 11;  // Not actually in the file, so set it here
                    SampleRate = rate;
                    NumBitsPerSample = sampleSize;
                    Channels = channels;
                    DataSize = dataSize;
                    Id = 0;  // Not used
                    Gain = 1f;  // Not used
                }
                else
                {
                    // SPARTAN file, for sure
                    // Load data from Spartan file header and process it
                    var magic = BitConverter.ToInt32(tag, 0);
                    // In this branch the four bytes already read are the magic value, and the next
                    // seven int32 values must be read in exactly this order.
                    NumSamples = reader.ReadInt32();
                    Type = reader.ReadInt32();
                    SampleRate = reader.ReadInt32();
                    NumBitsPerSample = reader.ReadInt32();
                    Channels = reader.ReadInt32();
                    DataSize = reader.ReadInt32();
                    Id = reader.ReadInt32();
                    Gain = 1f;
                }
                // A negative size from the file becomes zero, so only the header is written.
                DataSize = DataSize < 0 ? 0 : DataSize;
                var baseStream = reader.BaseStream;
                // For a stream that cannot seek, the remaining length is unknown, so only the
                // int.MaxValue limit below applies.
                var remaining = baseStream.CanSeek ? baseStream.Length - baseStream.Position : long.MaxValue;
                // The second test keeps DataSize + 44 from overflowing int.
                if (DataSize > remaining || DataSize > int.MaxValue - 44)
                {
                    throw new InvalidDataException("Sound record data size exceeds the available data.");
                }
                var size = DataSize + 44;
                // The buffer is fixed at 44 header bytes plus DataSize; a MemoryStream over a
                // supplied array cannot grow, so writing past its end throws.
                var stream = new MemoryStream(new byte[size], 0, size, true, true);
                var writer = new BinaryWriter(stream);
                WaveAudio.WriteHeader(writer, SampleRate, Channels, NumBitsPerSample, DataSize);
                WaveAudio.PipeData(reader, writer, NumSamples);
                // Rewound so readers of DataStream and Data start at the header.
                stream.Position = 0L;
                DataStream = stream;
                Format = AudioFormat.Wave;
            }
        }
    }
}
