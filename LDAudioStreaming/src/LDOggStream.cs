/*
 * Decodes Ogg Vorbis input into 32-bit float samples for the LDAudioStream pipeline. PushBytes
 * queues each decoded chunk on m_raw and counts it in m_bytesWritten; with dynamic gain on,
 * PumpNormalization then moves normalized blocks to m_ready. The native ogg and vorbis state
 * pointers live as long as the object: seeking resets them along with the pipes, and Dispose
 * releases them through UninitialiseOgg before the base class closes the source.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Runtime.ExceptionServices;

using NAudio;
using NAudio.Wave;

using Exocortex;
using Exocortex.DSP;

using VorbisLibrary;

namespace LDAudioStreaming
{
    //http://www.xiph.org/vorbis/doc/libvorbis/reference.html
    public partial class LDOggStream : LDAudioStream
    {
        public LDOggStream(byte[] data, int count) : base(0.75f, 300)
        {
            // Becomes true only once setup finishes; if anything above throws, the finally block
            // disposes the base stream, closing its source and clearing its pipes.
            bool disposing = false;
            try
            {
                Initialize(data, count);

                // Output samples are 4-byte floats, which is why getSample uses
                // BitConverter.ToSingle and BufferedSamples shifts by 2.
                m_waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

                setFFTSize(SampleRate);

                disposing = true;
            }
            finally 
            { if (!disposing) base.Dispose(true); }
        }

        public override void PushBytes(byte[] data, int count)
        {            
            List<byte[]> decoded = DecodeBlock(data, 0, count);

            for (int ix = 0; ix < decoded.Count; ix++)
            {
                long amountPushed = (long)(decoded[ix].Length);
                m_bytesWritten += amountPushed;
                m_raw.Write(decoded[ix], decoded[ix].Length);
            }
            decoded.Clear();

            if (m_dynamicGain)
                PumpNormalization();
        }

        private bool m_initialized = false;

        private unsafe ogg_sync_state* oy = null;
        private unsafe ogg_stream_state* os = null;
        private unsafe ogg_page* og = null;
        private unsafe ogg_packet* op = null;
        private unsafe vorbis_info* vi = null;
        private unsafe vorbis_comment* vc = null;
        private unsafe vorbis_dsp_state* vd = null;
        private unsafe vorbis_block* vb = null;

        private List<string> m_comments = new List<string>();
        public List<string> Comments { get { return m_comments; } }

        private int m_readyToEnque = 0;

        public override long BufferedSamples
        {
            // Shifting right by 2 divides the unread byte count by the 4-byte float size; 4096
            // unread bytes give 1024 samples.
            get { return (Length - Position) >> 2; }
        }

        /// <summary>
        /// This property allows you to read or seek in the file, however beware that reading is non-blocking.
        /// </summary>
        public override unsafe long Position
        {
            get
            {
                return base.Position;
            }
            set
            {
                if (CanSeek == true)
                {
                    long streamPos = 0;

                    ogg_sync_reset(oy);
                    ogg_stream_reset(os);
                    // Rounds the target down to a multiple of m_sizeOfSample so reading resumes on
                    // a sample boundary.
                    value = value - (value % m_sizeOfSample);
                    m_source.Position = getPageForPos(value, ref streamPos);

                    m_ready.Clear();
                    m_raw.Clear();

                    m_bytesRead = streamPos;

                    m_processingBuffer = null;
                    m_posOut = 0;

                    // Zeroing m_windowLength makes the next Normalize call rebuild its window, so
                    // levels from before the seek don't carry into new output.
                    m_currentSample = 0;
                    m_squaredTotal = 0;
                    m_windowLength = 0;
                }
            }
        }

        protected override float getSample(byte[] data, int pos)
        {
            // Scales decoded floats by 32767 to the 16-bit range that Normalize and RunFFT assume;
            // 0.5 becomes 16383.5, and setSample reverses this.
            return BitConverter.ToSingle(data, pos) * (float)short.MaxValue;
        }

        protected override void setSample(byte[] data, int pos, float value)
        {
            BitConverter.GetBytes(value / (float)short.MaxValue).CopyTo(data, pos);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The finally block still runs after this return, so LDAudioStream.Dispose
                    // then closes the source and clears the pipes.
                    _Dispose();
                    return;
                }
                finally { base.Dispose(disposing); }
            }
            else
            {            
                try
                {
                    // On finalization the base class only reaches WaveStream, so the native Ogg
                    // state is released here.
                    UninitialiseOgg();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        void _Dispose()
        {
            UninitialiseOgg();
        }

    }
}
