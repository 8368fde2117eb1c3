using System;
using System.Linq;

using System.IO;
using System.Runtime.ExceptionServices;

using NAudio;
using NAudio.Wave;

using Exocortex;
using Exocortex.DSP;

namespace LDAudioStreaming
{
    /// <summary>
    /// Provides a base class for different audio file formats
    /// </summary>
    public abstract partial class LDAudioStream : WaveStream
    {
        #region Abstract Declarations

        /// <summary>
        /// Push a block of bytes to the end of the buffer
        /// </summary>
        /// <param name="data">The bytes to push</param>
        /// <param name="count">The amount of bytes to push</param>
        public abstract void PushBytes(byte[] data, int count);

        /// <summary>
        /// The sample rate of the content
        /// </summary>
        public abstract int SampleRate { get; }

        /// <summary>
        /// The number of embedded channels in the content
        /// <para/>For example: 1 is mono, 2 is stereo, etc.
        /// </summary>
        public abstract int Channels { get; }

        /// <summary>
        /// The number of audio samples that are currently buffered
        /// </summary>
        public abstract long BufferedSamples { get; }

        #endregion

        /// <summary>
        /// Reads out a sample
        /// </summary>
        protected abstract float getSample(byte[] data, int pos);
        /// <summary>
        /// Writes a sample
        /// </summary>
        protected abstract void setSample(byte[] data, int pos, float value);

        /// <summary>
        /// Scales samples in place through a raw pointer; length and volume meaning are set by each
        /// format.
        /// </summary>
        protected abstract unsafe void applyVolume(byte* data, int length, float volume);

        private byte[] m_partialBuffer = null;
        int m_posInPartial = 0;
        int m_blockIndex = 0;
        protected int FileBlockSize = 2048;
        protected long m_bytesRead = 0;
        protected int m_windowLength = 0;
        protected int m_sizeOfSample = 0;
        protected int m_fftSize = 0;
        protected int m_posOut = 0;

        //Maintains a lock on the location in the file we are at, so if we are reading forwards,
        //the amplitude does not suddenly change to supress or exaggerate the level of output
        protected long m_currentSample = 0;

        /// <summary>
        /// This property is only valid when the amount of data being written is known at once.
        /// <para/>Check CanSeek before relying on its validity.
        /// </summary>
        public override long Length
        {
            // Seekable streams report the length from the header; others report only the bytes
            // pushed so far.
            get 
            { 
                if(CanSeek)
                    return m_expectedLengthInBytes;
                return m_bytesWritten;
            }
        }
        bool m_canSeek = false;
        public override bool CanSeek
        {
            get { return m_canSeek; }
        }

        protected void setCanSeek(bool value)
        {
            m_canSeek = value;
        }

        protected long m_bytesWritten = 0;
        /// <summary>
        /// In an expected stream, the number of samples expected in the stream.
        /// <para/>Read this with caution as it does not make sense to rely on this 
        /// unless the number of samples is expected in advance using, for example, a WAVE header.
        /// </summary>
        protected long m_expectedLengthInBytes = 0;

        /// <summary>
        /// The total amount each sample exceeded (squared) in the window. 
        /// <para/>Used to deal with dynamic amplitude.
        /// </summary>
        protected float m_squaredTotal = 0;
        /// <summary>
        /// Window length in seconds; Normalize multiplies it by the sample rate to get the window
        /// in samples.
        /// </summary>
        protected float m_windowSize = 0;

        /// <summary>
        /// Used to stop normalization causing amplitudes to go extremely high.
        /// </summary>
        protected float m_ampLimit = 0;

        /// <summary>
        /// Use dynamic amplitude control over an entire track's sample rate
        /// <para/>This is performed concurrently with streaming for streaming formats.
        /// </summary>
        protected bool m_dynamicGain = false;

        /// <summary>
        /// Use dynamic amplitude control. This is performed concurrently with streaming for streaming formats.
        /// </summary>
        public bool DynamicGain
        {
            get { return m_dynamicGain; }
            set 
            {
                // Restarting the sample counter and the squared total makes the next Normalize call
                // begin a fresh window fill before it emits output.
                m_currentSample = 0;
                m_squaredTotal = 0;
                m_dynamicGain = value; 
            }
        }

        /// <summary>
        /// Computed length of 1/2 window size for FastFourierTransform and spectrographic visualizer
        /// </summary>
        protected float[] m_fft = null;

        /// <summary>
        ///  Used for dynamic
        /// </summary>
        protected byte[] m_processingBuffer = null;

        protected WaveFormat m_waveFormat = null;

        protected float[] m_window = null;
        protected short[] m_samples = null;

        protected Stream m_source = null;

        protected PipeStream m_ready = null;
        protected PipeStream m_raw = null;

        public virtual int SampleSize { get { return m_sizeOfSample; } }

        public override WaveFormat WaveFormat
        {
            get { return m_waveFormat; }
        }

        /// <summary>
        /// This field is only valid if the data starts at the start of the stream, and seeking/repositioning is turned off.
        /// </summary>
        public override long Position
        {            
            get
            {
                return m_bytesRead;
            }
        }

        /// <summary>
        /// Read only access to the Fourier transform up to 1/2 window length
        /// </summary>
        public float[] FFT
        {
            get { return m_fft; }
        }

        /// <summary>
        /// Property to get / set the amount of normalization the stream should have as data is fed through.
        /// <para/>Range must be between 0 and 1.
        /// </summary>
        public float Volume
        {
            get { return m_volume; }
            // Out-of-range values are clamped rather than rejected, e.g. 1.5 becomes 1 and -0.2
            // becomes 0.
            set
            {
                if (value > 1)
                    value = 1;
                else if (value < 0)
                    value = 0;

                m_volume = value;
            }
        }
        private float m_volume = 1f;

        /// <summary>
        /// Computes a Fourier transform on an audio block
        /// </summary>
        protected void RunFFT(byte[] data, int offset, int count)
        {
            int numOfSamples = m_fftSize;

            // Blocks shorter than one transform are skipped and the previous spectrum in m_fft is
            // left as it was.
            if (count >= numOfSamples)
            {
                Complex[] signal = new Complex[numOfSamples];
                for (int i = 0; i < signal.Length; i++)
                {
                    // The offset is counted in samples, so it is multiplied by the sample size
                    // along with the index.
                    signal[i].Re = getSample(data, m_sizeOfSample * (i + offset));
                    signal[i].Im = 0;
                }

                Fourier.FFT(signal, signal.Length, FourierDirection.Forward);

                // The first bins read start at this index, skipping the lowest frequency bins.
                int barsPerSecond = 16;
                double thickness = 1;
                int segmentCount = 0;

                numOfSamples = m_fftSize;
                if (numOfSamples < 2048)
                    barsPerSecond = 12;

                // Bars grow wider by half a bin each step up to barsPerSecond, so higher bars sum
                // more bins; the inner loop runs ceil(thickness) times.
                for (int i = 0; i < m_fft.Length; i++)
                {
                    m_fft[i] = 0;

                    for (int j = 0; j < thickness; j++)
                    {
                        int or = segmentCount + barsPerSecond;
                        // Magnitude is scaled by 32767 so full-scale 16-bit input lands near 1.
                        double sample = (float)Math.Sqrt(signal[or].Re * signal[or].Re + 
                                                  signal[or].Im * signal[or].Im) / 32767;
                        m_fft[i] += (float)sample;
                        ++segmentCount;
                        ++or;
                    }

                    double divideBy;

                    // Without dynamic gain the sum is divided by thickness/24, which boosts each
                    // bar 24 times to make up for the unlevelled signal.
                    if(m_dynamicGain)
                        divideBy = thickness;
                    else divideBy = thickness / 24.0;
                    m_fft[i] /= (float)divideBy;

                    if(thickness < barsPerSecond)
                        thickness += 0.5f;
                    
                }
            }
        }

        /// <summary>
        /// Adjust the input data to fit within the expected spectral range.
        /// </summary>
        protected bool Normalize(byte[] data)
        {
            int countOfOutputBytes = 0, countOfSampleBytes = 0;
            // The window is sized lazily on first use, e.g. 0.75 s at 48000 Hz gives 36000 squared
            // samples and an 18000-sample delay line.
            if (m_windowLength == 0)
            {
                double sampleRate = m_waveFormat.SampleRate;

                m_windowLength = (int)(m_windowSize * sampleRate);
                m_window = new float[m_windowLength];
                m_samples = new short[m_windowLength / 2]; //We are using samples
                m_currentSample = 0;
            }

            float sample;
            int samplesInData = data.Length / m_sizeOfSample;
            countOfSampleBytes = 0;
            bool writeTo = false;

            long startSample = m_currentSample;
            double tempValue;

            // Each input sample is pushed into the delay line, and the sample half a window older
            // is written out scaled by the current RMS.
            while (m_currentSample < startSample + samplesInData)
            {
                try
                {
                    sample = getSample(data, countOfSampleBytes);
                    countOfSampleBytes += m_sizeOfSample;

                    //Remove the data in the window we don't need anymore locked around where we are writing from
                    //Only overwrite the samples after we have established the curve locked around 
                    if (m_currentSample >= m_samples.Length)
                    {
                        long windowLen = Math.Min(m_window.Length, m_currentSample);
                        double value = m_samples[(int)(m_currentSample % m_samples.Length)];

                        // RMS times 1.414 approximates the peak of a sine with that RMS.
                        double RMS = Math.Sqrt(m_squaredTotal / (float)windowLen),
                            adjState = (RMS * 1.414);

                        // Gain aims for a peak of 20% of full scale, capped by m_ampLimit so
                        // near-silence is not blown up.
                        double ampAmt = Math.Min(m_ampLimit, 32767 / adjState * 0.2);

                        short outSample = (short)Math.Min(Math.Max( //Check for clipping and restore to range
                            Math.Round(value * ampAmt), //Normalize
                            short.MinValue), short.MaxValue);

                        // The first delay-line length of outputs in this block belong to the
                        // previous block, which is still held in m_processingBuffer.
                        if (m_currentSample - startSample < m_samples.Length) //Write to processing buffer
                        {
                            byte[] buffer = m_processingBuffer;
                            if (null != buffer && m_posOut < buffer.Length)
                            {
                                setSample(buffer, m_posOut, outSample);
                                m_posOut += m_sizeOfSample;
                            }
                        }
                        else
                        {
                            //We aren't overlapping since the output index is behind the input
                            setSample(data, countOfOutputBytes, outSample);
                            countOfOutputBytes += m_sizeOfSample;
                        }

                        writeTo = true;
                    }

                    // Once the window is full, the oldest squared sample leaves the running total
                    // before the new one replaces it.
                    if (m_currentSample >= m_window.Length)
                        m_squaredTotal -= m_window[m_currentSample % m_window.Length];

                    m_samples[m_currentSample % m_samples.Length] = (short)
                        (sample);
                    tempValue = sample;
                    sample = (float)(tempValue * tempValue);
                    m_window[m_currentSample % m_window.Length] = sample;

                    m_squaredTotal += sample;
                }
                catch (IndexOutOfRangeException e)
                {
                    // Rethrown with buffer sizes and indices, since a bare index error gives no
                    // hint which buffer overran.
                    string msg = null;
                    if (data != null)
                    {
                        msg = string.Format(
                            "Attempted to index in to an array outside of the valid range. Data block size: {0}, " +
                            "input index: {1}, output index: {2}",
                            data.Length, countOfSampleBytes, countOfOutputBytes);                        
                    }
                    if (m_processingBuffer != null)
                    {
                        if (msg != null) msg += ", ";
                        msg += string.Format("processing block size: {0}, " +
                            "processing index: {1}", m_processingBuffer.Length, m_posOut);
                    }
                    throw new IndexOutOfRangeException(msg, e);
                }

                ++m_currentSample;
            }

            // The processing-buffer write position continues in this block from where output
            // stopped.
            m_posOut = countOfOutputBytes;

            return writeTo;
        }

        /// <summary>
        /// Flush any remaining bytes to the available input buffers
        /// </summary>
        protected void FlushBytes()
        {
            //If we don't have enough data to flush to the initial output
            //and do not expect more, copy what is left
            if (m_source != null && m_source.Position == m_source.Length &&
            m_processingBuffer == null && m_raw.Available < FileBlockSize && m_raw.Available > 0)
            {
                m_processingBuffer = new byte[m_raw.Available];
                m_raw.Read(m_processingBuffer, 0, m_raw.Available);
            }

            byte[] pzSource = m_processingBuffer;

            if (pzSource != null)
            {
                // Whatever is held in the processing buffer is released to playback, and the field
                // is cleared so it is not written twice.
                m_ready.Write(pzSource, pzSource.Length);
                m_processingBuffer = null;
            }
        }

        /// <summary>
        /// Buffers at least a second of data
        /// </summary>
        protected void BufferSecond()
        {
            byte[] b;
            int read = 0;
            Stream source = m_source;
            if (null != source)
            {
                if (source.Position < m_source.Length)
                {
                    b = new byte[FileBlockSize];

                    if (m_source.Position < m_source.Length)
                    {
                        //We need 1 second's worth of information buffered into the client's
                        //buffer
                        while ((m_ready.Available / m_sizeOfSample / SampleRate) < 1)
                        {
                            read = m_source.Read(b, 0, b.Length);

                            //Push the remainder of the buffered file if applicable
                            //in future invocations
                            if (read > 0)
                                PushBytes(b, read);
                            else FlushBytes();

                            //Break if we are at the end of the file
                            if (m_source.Position >= m_source.Length)
                                break;
                        }
                    }
                }

                // At end of source any held block is flushed even when no read happened in this
                // call.
                if (m_source.Position == m_source.Length)
                {
                    FlushBytes();
                }
            }                
        }

        protected void setFFTSize(int sampleRate)
        {
            // Uses the SampleRate property, not the argument; unlisted rates leave m_fftSize
            // unchanged.
            switch (SampleRate)
            {
                case 8000:
                    m_fftSize = 512;
                    break;
                case 16000:
                    m_fftSize = 512;
                    break;
                case 24000:
                    m_fftSize = 1024;
                    break;
                case 48000:
                case 51200:
                    m_fftSize = 2048;
                    break;
                default:
                    break;
            }
        }

        protected void PumpNormalization()
        {
            byte[] buffer, nextProcBuffer = null;

            if (m_raw.Available >= FileBlockSize)
            {
                // Each full block is normalized in place; once it yields output, the block held
                // before it is complete and can go to playback.
                while (m_raw.Available >= FileBlockSize)
                {
                    buffer = new byte[FileBlockSize];
                    m_raw.Read(buffer, 0, buffer.Length);
                    if (Normalize(buffer))
                    {
                        byte[] pzProc = m_processingBuffer;
                        if (pzProc != null)
                        {                            
                            m_ready.Write(pzProc, pzProc.Length);                     
                        }
                        // The current block is held back because the next call writes its first
                        // outputs into it.
                        m_processingBuffer = buffer;                        
                    }
                }
            }

            Stream source = m_source;
            if (source != null)
            {
                // At end of source, silent blocks are fed through so the last half window still in
                // the delay line is emitted.
                if (source.Position >= source.Length)
                {
                    long ix = m_currentSample, lighterCandle = m_samples.Length + ix;
                    for (; m_currentSample < lighterCandle; )
                    {
                        nextProcBuffer = new byte[FileBlockSize];
                        if (Normalize(nextProcBuffer))
                        {
                            byte[] processing = m_processingBuffer;
                            if (processing != null)
                            {
                                m_ready.Write(processing, processing.Length);
                            }
                            m_processingBuffer = nextProcBuffer;
                        }
                    }
                    // The final held block is dropped here instead of being written to playback.
                    m_processingBuffer = null;
                }
            }
        }

        /// <summary>
        /// The elapsed time of the current data buffered
        /// </summary>
        public TimeSpan TimeBuffered
        {
            get
            {
                double bytesAvailable;

                // With dynamic gain, playback reads the normalized buffer, so that buffer is the
                // one measured.
                if (m_dynamicGain)
                    bytesAvailable = (double)(m_ready.Available);
                else bytesAvailable = (double)(m_raw.Available);

                //Scale down considering our sample rate
                double samples = (double)(bytesAvailable / m_waveFormat.BlockAlign);

                return TimeSpan.FromSeconds(samples / (double)SampleRate);                    
            }
        }

        /// <summary>
        /// Closes the source and empties both pipes; after this the stream holds no buffers.
        /// </summary>
        private void _Dispose()
        {
            m_partialBuffer = null;
            m_fft = null;
            m_processingBuffer = null;
            m_waveFormat = null;
            m_window = null;
            m_samples = null;

            var source = m_source;
            if (null != source)
            {
                source.Close();
                m_source = null;
            }

            var ready = m_ready;
            if (null != ready)
            {
                ready.Clear();
                m_ready = null;
            }

            var raw = m_raw;
            if (null != raw)
            {
                raw.Clear();
                m_raw = null;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // Only managed teardown runs when disposing; finalization goes straight to the base.
            if (disposing)
            {
                try
                {
                    _Dispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else base.Dispose(disposing);
        }
    }
}
