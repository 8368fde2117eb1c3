/*
 * Reads 8-, 16- or 24-bit PCM either from a stream that starts with a WAVE header or from
 * headerless 16-bit blocks, and queues the bytes on m_raw through PushBytes. The stream
 * constructor parses the header, falls back to 8000 Hz mono when there is none, enables seeking
 * and records where the samples begin so Position can map offsets into the source. getSample and
 * setSample convert each sample width to and from the 16-bit scale used by normalization and the
 * FFT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Runtime.ExceptionServices;

using NAudio;
using NAudio.Wave;

using Exocortex;
using Exocortex.DSP;

namespace LDAudioStreaming
{
    /// <summary>
    /// A wrapper class for reading content frmo and to a the standard WAVE file format.
    /// </summary>
    public partial class LDWaveStream : LDAudioStream
    {

        /// <summary>
        /// Partially initialize a WAVE file reading stream to read data for playback
        /// </summary>
        /// <param name="data">Data containing the WAVE file</param>
        public LDWaveStream(Stream data, bool dynamicGain) : 
            base(0.75f, 300)
        {
            bool disposing = false;
            try
            {
                if(null == data)
                {
                    // A null stream leaves the flag set, so nothing is disposed, but the object is
                    // left with no format or source.
                    disposing = true;
                    return;
                }

                // Set through the property so that the normalization counters are reset along with
                // the flag.
                DynamicGain = dynamicGain;
                setCanSeek(true); //Seeking is allowed initially

                m_source = data;
                byte[] block = new byte[FileBlockSize];

                // GetWaveHeader advances the source past the bytes it reads, and m_dataStart below
                // takes that position as the start of the samples.
                m_waveFormat = GetWaveHeader(data);

                //If we didn't find a WAVE header, define one
                if (null == m_waveFormat)
                {
                    // NAudio's two-argument WaveFormat is 16-bit, so m_sizeOfSample becomes 2; a
                    // parsed header sets it inside GetWaveHeader instead.
                    WaveFormat preset = new WaveFormat(8000, 1);
                    m_waveFormat = preset;
                    m_sizeOfSample = m_waveFormat.BitsPerSample / 8;
                }

                m_sampleRate = m_waveFormat.SampleRate;
                m_channels = m_waveFormat.Channels;

                setFFTSize(m_sampleRate);

                m_dataStart = m_source.Position;

                disposing = true;
            }
            finally 
            { if (!disposing) base.Dispose(true); }
        }

        /// <summary>
        /// Initialize a file reading stream blindly to read data directly streamed elsewhere
        /// </summary>
        /// <param name="data">Just plain old wave data with no WAVE header</param>
        public LDWaveStream(byte[] data, int count, int sampleRate, 
            int channels) : base(0.25f, 300)
        {
            m_sampleRate = sampleRate;
            m_channels = channels;

            bool disposing = false;
            try{
                WaveFormat preset = new WaveFormat(sampleRate, channels);
                m_waveFormat = preset;
                m_sizeOfSample = m_waveFormat.BitsPerSample / 8;

                setFFTSize(SampleRate);

                // m_source stays null, so BufferSecond reads nothing and data arrives only through
                // PushBytes; CanSeek stays false, so Length reports m_bytesWritten.
                PushBytes(data, count);

                disposing = true;
            }
            finally{ if(!disposing) base.Dispose(true); }
        }

        public override void PushBytes(byte[] data, int count)
        {
            m_bytesWritten += count;            
            m_raw.Write(data, count);            

            if(m_dynamicGain)
                PumpNormalization();
        }

        public override long BufferedSamples
        {
            // Divides bytes by the size of one sample.
            get { return (Length - Position) / m_sizeOfSample; }
        }

        private int SizeOfEntireHeader = 44;
        private int SizeOfDescAndFmtHdr = 36;
        private int SampleRateLocation = 24;

        private int m_sampleRate = 0;
        public override int SampleRate { get { return m_sampleRate; } }

        private int m_channels = 0;
        public override int Channels { get { return m_channels; } }

        private long m_dataStart = 0;

        /// <summary>
        /// This property allows you to read or seek in the file, however beware that reading is non-blocking.
        /// </summary>
        public override long Position
        {
            get
            {
                return base.Position;
            }
            set
            {
                if (CanSeek == true)
                {
                    // Rounds down to a sample boundary: with 2-byte samples an offset of 7 becomes
                    // 6.
                    value = value - (value % m_sizeOfSample);
                    long dataStart = m_dataStart;
                    // Offsets are relative to the sample data; Math.Max keeps a negative offset
                    // from landing before m_dataStart, so -4 maps to dataStart.
                    m_source.Position = Math.Max(dataStart, (dataStart + value));

                    m_ready.Clear();
                    m_raw.Clear();

                    m_bytesRead = value;
                    
                    m_processingBuffer = null;
                    m_posOut = 0;

                    m_currentSample = 0;
                    m_squaredTotal = 0;
                    m_windowLength = 0;
                }
            }
        }

        /// <summary>
        /// Reads a fixed layout field by field: RIFF id, size, WAVE, a 16-byte fmt chunk, then the
        /// data chunk id and length; only the first three id bytes are checked.
        /// </summary>
        private WaveFormat GetWaveHeader(Stream data)
        {
            BinaryReader reader = new BinaryReader(data);
            byte[] riff;
            WaveFormat disposal = null;

            riff = reader.ReadBytes(4);
            if (riff.Length == 4 && riff[0] == 'R' && riff[1] == 'I' && riff[2] == 'F')
            {
                int tempFive;
                tempFive = reader.ReadInt32();
                reader.ReadBytes(4);

                reader.ReadBytes(4); //fmt_header

                reader.ReadInt32(); // 16
                reader.ReadInt16(); // 1
                int channels = reader.ReadInt16();

                int rateInSamples = reader.ReadInt32();

                reader.ReadInt32();
                reader.ReadInt16();

                // Converts bits to bytes: 8 gives 1, 16 gives 2, 24 gives 3.
                int sizeOfSample = reader.ReadInt16() / 8; //+Bits/Sample

                reader.ReadBytes(4); //"data"

                long expectedLength = reader.ReadUInt32();

                // Invalid fields return null before anything is stored, so the caller's 8000 Hz
                // mono default applies; a header that ends early makes BinaryReader throw
                // EndOfStreamException instead.
                if (channels <= 0 || rateInSamples <= 0 || sizeOfSample <= 0)
                    return null;

                m_sizeOfSample = sizeOfSample;
                m_expectedLengthInBytes = expectedLength;

                disposal = new WaveFormat(rateInSamples, sizeOfSample * 8, channels);
            }

            return disposal;
        }

        protected override float getSample(byte[] data, int pos)
        {
            // Samples are little-endian, returned scaled to the range -32768 to 32767.
            switch (m_sizeOfSample)
            {
                case 1:
                    // 8-bit PCM is unsigned with 128 as silence; 200 becomes 72 * 256 = 18432.
                    return (data[pos] - 128) * 256;
                case 3:
                    // The top byte is sign-extended through sbyte and dividing by 256 keeps the
                    // 16-bit scale, so bytes 00 00 80 give -8388608 / 256 = -32768.
                    return (((sbyte)data[pos + 2] << 16) | (data[pos + 1] << 8) | data[pos]) / 256f;
                default:
                    return BitConverter.ToInt16(data, pos);
            }
        }

        protected override void setSample(byte[] data, int pos, float value)
        {
            switch (m_sizeOfSample)
            {
                case 1:
                    // Inverse of the 8-bit read: 18432 / 256 + 128 = 200.
                    data[pos] = (byte)((int)value / 256 + 128);
                    break;
                case 3:
                    // Scales back up to 24 bits and stores the three low bytes of v, least
                    // significant first.
                    int v = (int)(value * 256);
                    data[pos] = (byte)v;
                    data[pos + 1] = (byte)(v >> 8);
                    data[pos + 2] = (byte)(v >> 16);
                    break;
                default:
                    BitConverter.GetBytes((short)value).CopyTo(data, pos);
                    break;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The local _Dispose does nothing; base.Dispose closes m_source and clears the
                // pipes.
                try { _Dispose(); }
                finally { base.Dispose(disposing); }
            }
            else { /*finalization*/ base.Dispose(disposing); }
        }
        void _Dispose() { }
    }
}
