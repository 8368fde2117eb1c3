/*
 * Reads a legacy sound record from an MFC archive and turns it into an in-memory WAV file. The
 * first four bytes choose the path: a RIFF tag means the rest of a wave header follows, otherwise
 * they open a fixed block of integers. Either way the size is then checked, a 44-byte header is
 * written into a fresh buffer and the samples are piped in behind it. The whole file ends up in
 * Data, with Format set to Wave. Writing is not supported and throws.
 */
using System;
using System.IO;
using System.Text;
using BrireTo.SelmeVex.VelmeRa.Archive;

/// <summary>
///  Holds sound recording info
/// </summary>
namespace BrireTo.SelmeVex.VelmeRa.Legacy  {
    [Serializable]
    public class SoundRecord : IArchive {
        public int NumSamples { get; set; }
        public int Type { get; set; }
        public int SampleRate { get; set; }
        public int NumBitsPerSample { get; set; }
        public int Channels { get; set; }
        public int DataSize { get; set; }
        public int Id { get; set; }
        public AudioFormat Format { get; set; }
        public byte[] Data { get; set; }
        public int DataOffset { get; set; }
        public int PreRecord { get; set; }

        /// <summary>
        /// Defaults of 16-bit mono at 10240 Hz with an unknown format stand until Serialize
        /// replaces them.
        /// </summary>
        public SoundRecord() {
            Format = AudioFormat.Unknown;
            NumBitsPerSample = 16;
            SampleRate = 10240;
            Channels = 1;
        }

        public float Gain { get; set; }

        /// <summary>
        /// Only an MfcArchive is handled; any other archive leaves the record untouched.
        /// </summary>
        public void Serialize(IArchive ar) {
            var mfc = ar as MfcArchive;
            if (mfc != null) {
                Serialize(mfc);
            }
        }

        public void Serialize(MfcArchive ar) {
            int headerSize;
            MemoryStream ms;
            BinaryWriter bw;

            if (ar.IsStoring()) {
                throw (new NotImplementedException());
            }

            BinaryReader a = ar.Reader;
            byte[] tmp = a.ReadBytes(4);
            if (Encoding.ASCII.GetString(tmp) == "RIFF") {
                //
                // RIFF
                //
                WaveAudio.ReadRemainingHeader(a, out int sampleRate, out int channels, out int numBitsPerSample, out int dataSize);

                // Division runs first, so 2048 bytes of 16-bit data give 2048 / 16 * 8 = 1024.
                NumSamples = dataSize / numBitsPerSample * 8;
                Type = (int)SoundEvt.WMODE_SMPLE;
                SampleRate = sampleRate;
                NumBitsPerSample = numBitsPerSample;
                Channels = channels;
                DataSize = dataSize;
                Id = 0;
                Gain = 1.0f;
            }
            else {
                //
                // Legacy
                //
                var version = BitConverter.ToInt32(tmp, 0);
                // After the leading four bytes, the legacy block is seven 32-bit integers in this
                // fixed order.
                NumSamples = a.ReadInt32();
                Type = a.ReadInt32();
                SampleRate = a.ReadInt32();
                NumBitsPerSample = a.ReadInt32();
                Channels = a.ReadInt32();
                DataSize = a.ReadInt32();
                Id = a.ReadInt32();
                Gain = 1.0f;
            }

            // A negative size is clamped to zero, and the upper bound keeps DataSize + 44 from
            // overflowing int.
            DataSize = DataSize < 0 ? 0 : DataSize;
            if (DataSize > int.MaxValue - 44) {
                throw new InvalidDataException("Sound record data size is out of range.");
            }
            Stream src = a.BaseStream;
            // Only a seekable stream can be checked against the bytes still left to read.
            if (src != null && src.CanSeek && DataSize > src.Length - src.Position) {
                throw new InvalidDataException("Sound record data size exceeds the available data.");
            }
            headerSize = DataSize + 44;
            // The buffer is exactly header plus data long, and publiclyVisible is true so that
            // GetBuffer below can return that array.
            ms = new MemoryStream(new byte[headerSize], 0, headerSize, true, true);
            bw = new BinaryWriter(ms);
            WaveAudio.WriteHeader(bw, SampleRate, Channels, NumBitsPerSample, DataSize);

            //
            // The actual data
            //
            WaveAudio.PipeData(a, bw, NumSamples);
            Data = ms.GetBuffer();
            Format = AudioFormat.Wave;
        }
    }

}
