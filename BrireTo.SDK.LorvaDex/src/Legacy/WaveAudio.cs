using System;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Utility routines for creating WAVE data
    /// </summary>
    public static class WaveAudio
    {
        public const int SizeOfEntireHeader = 44;
        const int SizeOfDescAndFmtHdr = 36;  // The size of the Description and Format Header
        public const int SampleRateLocation = 24;  // Fixed location of the sample rate in any header

        public static void WriteHeader(BinaryWriter dest, int sampleRate, int channels, int bitsPerSample, int dataSize)
        {
            BinaryWriter w = dest;
            // Header [44 bytes total]:
            // WaveDescriptor [12]
            w.Write(new char[] { 'R', 'I', 'F', 'F' }); // ChunkID
            w.Write(dataSize + SizeOfDescAndFmtHdr);
            w.Write(new char[] { 'W', 'A', 'V', 'E' }); // Format
            // WaveFormat [24]
            w.Write(new char[] { 'f', 'm', 't', ' ' }); // Subchunk1ID
            w.Write(0x00000010);                        // Subchunk1Size (PCM = 16)
            w.Write((ushort)0x0001);                    // AudioFormat   (PCM = 1)
            w.Write((ushort)channels);                  // NumChannels
            w.Write((uint)sampleRate);                  // SampleRate
            w.Write((uint)(sampleRate * (bitsPerSample * channels / 8))); // ByteRate
            w.Write((ushort)(bitsPerSample * channels / 8));    // BlockAlign
            w.Write((ushort)bitsPerSample);             // BitsPerSample
            // DataHeader [8]
            w.Write(new char[] { 'd', 'a', 't', 'a' }); // Subchunk2ID
            w.Write((uint)dataSize);                    // Subchunk2Size
        }


        public static void ReadHeader(BinaryReader source,
                                     out int sampleRate,
                                     out int channels,
                                     out int bitsPerSample,
                                     out int dataSize)
        {
            BinaryReader r = source;
            // WaveDescriptor [12]
            r.ReadBytes(4); // ChunkID == "RIFF"
            dataSize = r.ReadInt32() - SizeOfDescAndFmtHdr; // SizeOfDescAndFmtHdr + dataSize
            r.ReadBytes(4);// Form == "WAVE"
            // WaveFormat [24]
            r.ReadBytes(4); // Subchunk1ID == "fmt "
            int Subchunk1Size = r.ReadInt32(); // Subchunk1Size (PCM = 16)
            int AudioFormat = r.ReadInt16();   // AudioFormat   (PCM = 1)
            channels = r.ReadInt16(); // NumChannels
            sampleRate = r.ReadInt32(); // SampleRate
            int ByteRate = r.ReadInt32();    // ByteRate
            int BlockAlign = r.ReadInt16();  // BlockAlign
            bitsPerSample = r.ReadInt16(); // BitsPerSample
            // DataHeader [8]
            r.ReadBytes(4); // Subchunk2ID == "data"
            dataSize = r.ReadInt32(); // Subchunk2Size
        }

        public static void ReadRemainingHeader(BinaryReader source,
                                     out int sampleRate,
                                     out int channels,
                                     out int bitsPerSample,
                                     out int dataSize)
        {
            BinaryReader r = source;
            // The ChunkID of the waveform header was already read to determine the type of waveform data
            // this can be used to go back and extract the waveform information.
            dataSize = r.ReadInt32() - SizeOfDescAndFmtHdr; // SizeOfDescAndFmtHdr + dataSize
            r.ReadBytes(4);// Form == "WAVE"
            // WaveFormat [24]
            r.ReadBytes(4); // Subchunk1ID == "fmt "
            int Subchunk1Size = r.ReadInt32(); // Subchunk1Size (PCM = 16)
            int AudioFormat = r.ReadInt16();   // AudioFormat   (PCM = 1)
            channels = r.ReadInt16(); // NumChannels
            sampleRate = r.ReadInt32(); // SampleRate
            int ByteRate = r.ReadInt32();    // ByteRate
            int BlockAlign = r.ReadInt16();  // BlockAlign
            bitsPerSample = r.ReadInt16(); // BitsPerSample
            // DataHeader [8]
            r.ReadBytes(4); // Subchunk2ID == "data"
            dataSize = r.ReadInt32(); // Subchunk2Size
        }



        public static MemoryStream Create(int sampleRate, int channels,
                                          int samples, int bitsPerSample, byte[] sampleData)
        {
            MemoryStream dest = CreateHeader(sampleRate, channels, bitsPerSample, sampleData.Length);
            dest.Write(sampleData, 0, sampleData.Length);
            return dest;
        }

        public static MemoryStream CreateHeader(int sampleRate, int channels,
                                        int bitsPerSample, int dataLength)
        {
            MemoryStream dest = new MemoryStream(dataLength + SizeOfEntireHeader);
            WriteHeader(new BinaryWriter(dest), sampleRate, channels, bitsPerSample, dataLength);
            return dest;
        }


        public static void PipeData(BinaryReader source, BinaryWriter dest, int numSamples)
        {
            if (dest.BaseStream is MemoryStream)
            {
                try
                {
                    // Yes, this is a hack but it will work for now
                    // Only what fits in the fixed-size buffer is read, and the position moves on by
                    // what was read.
                    MemoryStream ms = (MemoryStream)dest.BaseStream;
                    if (ms.Position + numSamples * 2 > ms.Length)
                        ms.SetLength(Math.Min(ms.Position + numSamples * 2, ms.Capacity));
                    byte[] destbytes = ms.GetBuffer();
                    int count = Math.Min(numSamples * 2, destbytes.Length - (int)ms.Position), total = 0, n;
                    while (total < count && (n = source.Read(destbytes, (int)ms.Position + total, count - total)) > 0) total += n;
                    dest.BaseStream.Position += total;
                }
                catch (Exception e)
                {
                    string s = e.Message;
                    throw;
                }
            }
            else
            {
                try
                {
                    for (int i = 0; i < numSamples; i++)
                    {
                        dest.Write(source.ReadInt16());
                    }
                }
                catch
                {
                }
            }
        }
    }
}
