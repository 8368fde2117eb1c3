using System;
using System.IO;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public static class WaveAudio
    {
        public const int SizeOfEntireHeader = 44;
        private const int sizeOfDescAndFmtHdr = 36;

        public const int SampleRateLocation = 24;

        /// <summary>
        /// Writes a 44-byte canonical PCM header; dataSize is the byte count of the sample data
        /// that follows.
        /// </summary>
        public static void WriteHeader(BinaryWriter dest, int sampleRate, int channels, int bitsPerSample, int dataSize)
        {
            BinaryWriter wt = dest;  // As BinaryWriter

            wt.Write(new char[] { 'R', 'I', 'F', 'F' });
            // The RIFF size counts everything after this field: 36 header bytes plus the data,
            // e.g. 1000 data bytes gives 1036.
            wt.Write(dataSize + sizeOfDescAndFmtHdr);     //this is the location of the size of file -44
            wt.Write(new char[] { 'W', 'A', 'V', 'E' });
            wt.Write(new char[] { 'f', 'm', 't', ' ' });
            wt.Write(16);                                                //size of format sub chunk: 16 bytes.			
            wt.Write((short)1);                                         //Audio Format
            wt.Write((short)channels);                                  //number of Channels 
            wt.Write(sampleRate);                                       //32 bit Sample Rate _____________SAMPLE RATE_______
            // Bytes per second, e.g. 48000 Hz stereo 16-bit gives 48000 * 4 = 192000.
            wt.Write(sampleRate * ((bitsPerSample * channels) / 8));    //ByteRate
            wt.Write((short)((bitsPerSample * channels) / 8));          //Block Align
            wt.Write((short)bitsPerSample);                             //Bits Per Sample.
            wt.Write(new char[] { 'd', 'a', 't', 'a' });
            wt.Write(dataSize);                                         //size of data sub chunk
        }

        /// <summary>
        /// Assumes a 16-byte fmt chunk followed directly by the data chunk; extra chunks make the
        /// later fields misread.
        /// </summary>
        public static void ReadHeader(BinaryReader source, out int sampleRate, out int channels, out int bitsPerSample, out int dataSize)
        {
            BinaryReader rw = source;
            dataSize = 0;
            channels = 0;
            sampleRate = 0;
            bitsPerSample = 0;

            rw.ReadBytes(4);
            // This value is overwritten by the data chunk size read at the end.
            dataSize = rw.ReadInt32() - sizeOfDescAndFmtHdr;            // - 36          //this is the location of the size of file -44
            rw.ReadBytes(4);
            rw.ReadBytes(4);
            int fmtL = rw.ReadInt32();
            rw.ReadInt16();                                        //Audio Format
            channels = rw.ReadInt16();                             //number of channels
            sampleRate = rw.ReadInt32();                           //32 bit Sample Rate _____________SAMPLE RATE_______
            rw.ReadInt32();                                        //ByteRate
            int dummy = rw.ReadInt16();                             //Block Align
            bitsPerSample = rw.ReadInt16();                        //Bits Per Sample.
            rw.ReadBytes(4);
            dataSize = rw.ReadInt32();                                       //data chunk size
        }

        /// <summary>
        /// Same layout as ReadHeader, for a stream whose leading "RIFF" tag has already been
        /// consumed.
        /// </summary>
        public static void ReadRemainingHeader(BinaryReader source, out int sampleRate, out int channels, out int bitsPerSample, out int dataSize)
        {
            BinaryReader rw = source;

            dataSize = rw.ReadInt32() - sizeOfDescAndFmtHdr;        //this is the location of the size of file -44
            rw.ReadBytes(4);
            rw.ReadBytes(4);
            int fmtL = rw.ReadInt32();
            rw.ReadInt16();                                        //Audio Format
            channels = rw.ReadInt16();                             //number of channels
            sampleRate = rw.ReadInt32();                           //32 bit Sample Rate _____________SAMPLE RATE_______
            rw.ReadInt32();                                        //ByteRate
            int dummy = rw.ReadInt16();                            //Block Align
            bitsPerSample = rw.ReadInt16();                        //Bits Per Sample.
            rw.ReadBytes(4);
            dataSize = rw.ReadInt32();                             //data chunk size	
        }

        public static MemoryStream Create(int sampleRate, int channels, int samples, int bitsPerSample, byte[] sampleData)
        {
            // The stream position is left at the end, so callers must rewind before reading.
            MemoryStream dest = new MemoryStream(sampleData.Length + SizeOfEntireHeader);
            BinaryWriter wt = new BinaryWriter(dest);
            WriteHeader(wt, sampleRate, channels, bitsPerSample, sampleData.Length);
            wt.Write(sampleData);
            return dest;
        }

        /// <summary>
        /// Copies numSamples 16-bit samples, 2 bytes each; a short source yields fewer samples
        /// with no error.
        /// </summary>
        public static void PipeData(BinaryReader source, BinaryWriter dest, int numSamples)
        {
            if (dest.BaseStream is MemoryStream)
            {
                try
                {
                    // Reading straight into the backing buffer, up to its end: the callers' streams
                    // are fixed-size and cannot grow. The stream Length is not extended.
                    MemoryStream ms = (MemoryStream)dest.BaseStream;
                    byte[] b = ms.GetBuffer();
                    int count = Math.Min(numSamples * 2, b.Length - (int)ms.Position), total = 0, n;
                    while (total < count && (n = source.Read(b, (int)ms.Position + total, count - total)) > 0) total += n;
                    dest.BaseStream.Position = dest.BaseStream.Position + total;
                }
                catch (Exception ex)
                {
                    string s = ex.Message;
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
                { }
            }
        }
    }
}
