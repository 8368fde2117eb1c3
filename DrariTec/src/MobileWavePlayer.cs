/*
 * Plays an audio stream through Plugin.Maui.Audio and exposes it as an ILDWavePlayer with play,
 * pause, stop, seek, volume and state queries. Init must be called first: it replaces any previous
 * player, optionally wraps the source in BufferedAudioStream, and sets CanAccess.
 * BufferedAudioStream compresses 16-bit samples chunk by chunk as the player reads them. CanAccess
 * gates the controls and is cleared by Stop and by the playback-end handler, so after either one
 * Play does nothing until Init runs again. While playing, a background loop raises TickUpdate
 * every quarter second, and PlaybackStopped is raised when the player reports the end.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Microsoft.Maui.Devices;
using Plugin.Maui.Audio;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public class MobileWavePlayer : ILDWavePlayer, IDisposable
{
    private IAudioPlayer _player;
    private bool _dynamicGainEnabled;
    public bool DynamicGain { get => _dynamicGainEnabled; set => _dynamicGainEnabled = value; }
    /// <summary>
    /// Chunk size in bytes that BufferedAudioStream reads, compresses and serves at a time.
    /// </summary>
    private const int BufferSize = 1024;

    private Stream _originalStream;
    private BufferedAudioStream _bufferedStream;
    private bool disposedValue;
    /// <summary>
    /// Magnitude, as a fraction of 32768, below which samples get the full _maxGain; 0.30
    /// corresponds to about 9830.
    /// </summary>
    private float _compressionThreshold = 0.30f;
    /// <summary>
    /// Used only for samples at or above the threshold, in the gain formula in
    /// ApplyDynamicRangeCompression.
    /// </summary>
    private float _compressionRatio = 4.0f;
    private float _maxGain = 32.0f;


    public MobileWavePlayer()
    {
    }

    public event EventHandler<EventArgs> TickUpdate;

    private void _player_PlaybackEnded(object sender, EventArgs e)
    {
        
        try
        { 
            // On platforms other than Android, an end reported before the position reaches the
            // duration is moved to the end so CurrentTime reads as complete. This has to run
            // before CanAccess is cleared, because the CurrentTime setter does nothing without it.
            if(CanAccess && DeviceInfo.Platform != DevicePlatform.Android && CurrentTime != TotalTime && TotalTime> TimeSpan.FromSeconds(0))
            {
                CurrentTime = TotalTime;
            }
        }
        catch(Exception ep)
        {
            Console.WriteLine(ep.Message + ep.StackTrace);
        }
        CanAccess = false;

        // The sender is forwarded unchanged from the player's event.
        PlaybackStopped?.Invoke(sender, e);
        
    }

    /// <summary>
    /// Reads 0 and ignores writes when no player exists; Play also resets the volume to 1.
    /// </summary>
    public float Volume { get => (float)(_player?.Volume ?? 0); set { if (_player != null) _player.Volume = value; } }
    public LDPlaybackState PlaybackState
    {
        get
        {
            if (CanAccess)
            {
                // In Maui, there doesn't seem to be any way to check if playing has been halted except by checking for playback end.  This simplifies checking the playback state.
                if (_player?.IsPlaying != true)
                {
                    // A paused player with a nonzero position reports Stopped, the same as one
                    // halted mid-track; only position 0 gives NotPlaying.
                    return (_player?.CurrentPosition > 0) ? LDPlaybackState.Stopped : LDPlaybackState.NotPlaying;
                }
                return LDPlaybackState.Playing;
            }
            return LDPlaybackState.NotPlaying;
        }
    }
    public TimeSpan CurrentTime 
    { 
        get
        {
            TimeSpan retValue = TimeSpan.FromSeconds(0);
            // Reports zero whenever access is off, for example after Stop or after playback ended,
            // whatever position the player still holds.
            if (CanAccess)
            {
                return TimeSpan.FromSeconds(_player?.CurrentPosition??0);
            }
            return retValue;
        }
        set
        {
            if (CanAccess)
            {
                // Seeks are dropped silently when access is off or when the player reports it
                // cannot seek.
                if(_player?.CanSeek == true)
                    _player?.Seek(value.TotalSeconds);
            }
        }
    }
    /// <summary>
    /// Not gated by CanAccess, so it still reports the last player's duration after Stop, and 0
    /// before any player exists.
    /// </summary>
    public TimeSpan TotalTime => TimeSpan.FromSeconds(_player?.Duration ?? 0);
    public bool CanAccess { get; private set; }
    public event EventHandler<EventArgs> PlaybackStopped;

    public void Init(Stream source, bool dynamicGain)
    {
        // Access is cleared first so it stays off if anything below throws or no player is
        // created; such an error is only logged.
        CanAccess = false;

        try
        {
            if (_player != null)
            {
                // The handler is detached before stopping so a late end event from the old player
                // is not handled against the new source.
                _player.PlaybackEnded -= _player_PlaybackEnded;
                _player.Stop();
                _player.Dispose();
                _player = null;
            }
            _originalStream = source; // Store the original stream

            // Building the wrapper reads the first chunk from the source immediately, so the
            // source must be readable and seekable at this point.
            _bufferedStream = dynamicGain ? new BufferedAudioStream(_originalStream, _compressionThreshold, _compressionRatio, _maxGain) : null;
            // Rewinds only the wrapper's offset within its current chunk; the source position
            // stays where the constructor left it.
            _bufferedStream?.Seek(0, SeekOrigin.Begin);
            // The player reads from the compressing wrapper when dynamic gain is on, and from the source stream otherwise.
            _player = AudioManager.Current.CreatePlayer(dynamicGain ? _bufferedStream : _originalStream);


            if (_player != null)
            {
                _player.PlaybackEnded += _player_PlaybackEnded;
                _player.Volume = 1;
                _dynamicGainEnabled = dynamicGain;
                CanAccess = true;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }

    private void CopyWavHeader(byte[] fStream)
    {
    }

    public void Pause()
    {
        if (CanAccess)
        {
            _player?.Pause();
        }
    }

    public void Play()
    {
        if (CanAccess)
        {
            if (_player != null)
            {

                // Volume is forced back to 1 on every start, overriding any value set through
                // Volume beforehand.
                _player.Volume = 1;
                _player.Play();
                // The tick loop is not awaited; it runs on its own until the player stops playing.
                _ = PlayTickLoop();
            }
        }
    }

    private async Task PlayTickLoop()
    {
        // The playing check comes before the delay, so one tick can still be raised up to 250 ms
        // after playback stops.
        while (_player?.IsPlaying == true)
        {
            await Task.Delay(250);
            TickUpdate?.Invoke(this, new EventArgs());
        }
    }

    public void Stop()
    {
        if (CanAccess)
        {
            // Access is cleared before stopping, so Play, Pause and seeking become no-ops until
            // Init is called again.
            CanAccess = false;
            _player?.Stop();
        }
    }


    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {

                // Playback is stopped only while access is still on; the PlaybackEnded handler is
                // removed and the player released in every case.
                if (CanAccess)
                {
                    _player?.Stop();
                }
                if (_player != null)
                {
                    _player.PlaybackEnded -= _player_PlaybackEnded;
                    _player.Dispose();
                }
                // Only the wrapper is disposed here; the source stream given to Init is not.
                _bufferedStream?.Dispose();

                _player = null;

            }


            // Set even when disposing is false, so later calls do nothing.
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
    }

    /// <summary>
    /// Read-only stream that serves the source in 1024-byte chunks, passing each chunk through
    /// ApplyDynamicRangeCompression as it is refilled. The smoothed gain carries over from one
    /// chunk to the next.
    /// </summary>
    public class BufferedAudioStream : Stream
    {
        private readonly Stream _sourceStream;
        private readonly float _compressionThreshold;
        private readonly float _compressionRatio;
        private readonly float _maxGain;
        private byte[] _buffer;
        private long _position;
        private long _length;
        private float gainSmooth = 1.0f; // Smoothed gain value
        private float attack = 0.01f;    // Attack time factor
        private float release = 0.1f;    // Release time factor

        public BufferedAudioStream(Stream sourceStream, float compressionThreshold, float compressionRatio, float maxGain)
        {
            // Size of a canonical WAV header; the first 44 bytes of the first chunk are restored
            // uncompressed below.
            int headerSize = 44;

            _sourceStream = sourceStream;
            _compressionThreshold = compressionThreshold;
            _compressionRatio = compressionRatio;
            _maxGain = maxGain;

            _buffer = new byte[BufferSize];
            _position = 0;
            _length = 0;
            // Read initial chunk
            ReadNextChunk(1024);
            // The first chunk was compressed as a whole, header included. Rereading the header
            // over its first 44 bytes restores it, and skipping the remaining 980 bytes leaves the
            // source at offset 1024, just past the buffered chunk.
            _sourceStream.Seek(0, SeekOrigin.Begin);
            _sourceStream.Read(_buffer, 0, headerSize);
            _sourceStream.Seek((BufferSize - headerSize), SeekOrigin.Current);

        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _sourceStream.Length;

        /// <summary>
        /// Setting moves the source and reuses the value as the in-chunk offset; an offset past the
        /// chunk makes the next Read refill from the new source position.
        /// </summary>
        public override long Position
        {
            get => _sourceStream.Position;
            set
            {
                _sourceStream.Position = value;
                _position = value;
            }
        }

        public override void Flush()
        {
            // No action needed
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // An exhausted chunk is refilled from the source's current position; at the end of the
            // source the refill yields length 0 and Read returns 0.
            if (_position >= _length)
            {
                // Read next chunk from source stream
                ReadNextChunk(_buffer.Length);
            }

            // A call never crosses a chunk boundary: asking for 4096 bytes with 1000 left in the
            // chunk returns 1000.
            int bytesToRead = (int)Math.Min(count, _length - _position);
            Array.Copy(_buffer, _position, buffer, offset, bytesToRead);
            _position += bytesToRead;

            return bytesToRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Moves only the offset inside the current chunk and caps it at the chunk length; it
            // never touches the source, and CanSeek still reports false.
            if (origin == SeekOrigin.Begin)
            {
                _position = (int)offset;
            }
            else if (origin == SeekOrigin.Current)
            {
                _position += (int)offset;
            }
            else if (origin == SeekOrigin.End)
            {
                _position = _length + (int)offset;
            }

            if (_position > _length)
            {
                _position = _length;
            }

            return _position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        private void ReadNextChunk(int bufLength)
        {
            // _length becomes the number of bytes actually read, which can be less than bufLength
            // near the end of the source.
            _length = _sourceStream.Read(_buffer, 0, bufLength);
            _position = 0;

            if (_length > 0)
            {
                ApplyDynamicRangeCompression(_buffer, (int)_length);
            }
        }

        private void ApplyDynamicRangeCompression(byte[] buffer, int length)
        {
            
            // Treats the chunk as 16-bit samples in the platform's byte order and writes each
            // processed sample back in place.
            for (int i = 0; i < length; i += 2)
            {
                short sample = BitConverter.ToInt16(buffer, i);
                // Magnitude scaled to the range 0 to 1; -32768 maps to exactly 1.
                float normalizedSample = Math.Abs(sample) / 32768f;

                // Default gain
                float gain = 1.0f;
                // Samples below the threshold are multiplied by _maxGain, so 1000 becomes 32000;
                // results past the short range are clamped.
                if (normalizedSample < _compressionThreshold)
                {
                    // Apply maximum gain for very soft parts
                    gain *= _maxGain;
                }
                else
                {
                    // Calculate the compression gain
                    gain = 1.0f / (1.0f + (normalizedSample - _compressionThreshold) * (_compressionRatio - 1.0f));
                    // With threshold 0.30 and ratio 4, a sample at 0.5 gets 1 / (1 + 0.2 × 3) =
                    // 0.625, and one at 0.9 gets about 0.357.
                    gain = Math.Min(gain, 1.0f); // Ensure gain does not exceed 1.0 for loud parts
                }

                // Apply attack and release smoothing
                float targetGain = gain < gainSmooth ? attack : release;
                // The smoothed gain moves 1% toward a lower target and 10% toward a higher one,
                // and the sample below is scaled by the smoothed gain.
                gainSmooth += (gain - gainSmooth) * targetGain;

                // Apply the gain to the sample
                short newSample = (short)Math.Clamp(sample * gainSmooth, short.MinValue, short.MaxValue);
                // The bytes come back in the same order ToInt16 used, so the sample is rewritten
                // where it was read.
                byte[] newSampleBytes = BitConverter.GetBytes(newSample);
                buffer[i] = newSampleBytes[0];
                buffer[i + 1] = newSampleBytes[1];
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Writing to the original audio stream is not supported");
        }
    }

}
