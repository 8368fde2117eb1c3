using System;

namespace LDAudioStreaming
{
    public abstract partial class LDAudioStream
    {
        /// <summary>
        /// Number of spectrum bars RunFFT fills for the visualizer.
        /// </summary>
        protected const int FFTBarCount = 32;

        /// <param name="windowSize">Normalization window in seconds</param>
        /// <param name="ampLimit">Largest gain normalization may apply</param>
        protected LDAudioStream(float windowSize, int ampLimit)
        {
            m_windowSize = windowSize;
            m_ampLimit = ampLimit;
            m_raw = new PipeStream();
            m_ready = new PipeStream();
            m_fft = new float[FFTBarCount];
        }

        /// <summary>
        /// Output gain in decibels, applied by Read on top of Volume.
        /// </summary>
        public float Volume_dB { get; set; }

        /// <summary>
        /// Reads buffered samples for playback without waiting: normalized ones when DynamicGain is on,
        /// else the samples as pushed, then what FlushBytes moved to the ready buffer at the end of the
        /// source. The spectrum is computed over what is read, then the volume is
        /// applied.
        /// </summary>
        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            if (m_source != null)
                BufferSecond();

            PipeStream pipe = m_dynamicGain ? m_ready : m_raw;
            if (pipe == null || m_sizeOfSample == 0)
                return 0;

            int read = pipe.Read(buffer, offset, count - (count % m_sizeOfSample));
            if (!m_dynamicGain && m_ready != null)
                read += m_ready.Read(buffer, offset + read, count - (count % m_sizeOfSample) - read);
            m_bytesRead += read;

            if (m_fftSize > 0)
                RunFFT(buffer, offset / m_sizeOfSample, read / m_sizeOfSample);

            float gain = m_volume * (float)Math.Pow(10, Volume_dB / 20.0);
            if (read > 0 && gain != 1f)
            {
                fixed (byte* data = &buffer[offset])
                    applyVolume(data, read, gain);
            }
            return read;
        }
    }
}
