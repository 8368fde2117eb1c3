/*
 * Plays sound records on the desktop: WindowsAudioPlayer hands the shared AudioPlayer a
 * WindowsWavePlayer, which opens a record through LDAudioPlayer.OpenAudio (RIFF or Ogg header) and
 * plays it through a WaveOutEvent. Load closes what was loaded, then builds and initialises a new
 * wave player before passing it on. The wave player creates its output device on the first Play
 * and reuses it after that. Stop rewinds the record but keeps the device, and only Dispose
 * releases both. GetRunTime opens a record just to read its length.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using NAudio.Wave;

namespace BrireTo.Modules.LDAudioPlayer
{
    /// <summary>
    /// The desktop's AudioPlayer: a sound record (RIFF wave or Ogg) is played through NAudio's
    /// wave output.
    /// </summary>
    public class WindowsAudioPlayer : AudioPlayer
    {
        private readonly IPersistenceManager _options;

        public WindowsAudioPlayer(IPersistenceManager options)
        {
            _options = options;
        }

        /// <summary>
        /// Run time in milliseconds of a sound record's audio; 0 when it cannot be read.
        /// </summary>
        public static double GetRunTime(Stream dataSource)
        {
            if (dataSource == null)
                return 0;
            try
            {
                // OpenAudio rewinds dataSource before reading it, and gives null for any other
                // header, which the ?? below turns into 0. The result is in milliseconds, so a 2.5
                // s record gives 2500.
                using var audio = LDAudioPlayer.OpenAudio(dataSource);
                return audio?.TotalTime.TotalMilliseconds ?? 0;
            }
            catch (Exception)
            {
                // A failure while reading or decoding is reported the same way as an unknown
                // header.
                return 0;
            }
        }

        public override double GetStreamRunTime(Stream dataSource) => GetRunTime(dataSource);

        /// <summary>
        /// Loads the record for playing; null, or audio that cannot be read, unloads and gives false.
        /// </summary>
        public override bool Load(Stream source)
        {
            Close();
            // Close has already run, so a null source also leaves nothing loaded.
            if (source == null)
                return false;
            var player = new WindowsWavePlayer();
            try
            {
                // Init throws InvalidDataException when OpenAudio finds neither header. Dynamic
                // gain is passed as false, and the wave player only stores that flag.
                player.Init(source, false);
            }
            catch (Exception)
            {
                // The player never reached the base class, so it is released here.
                player.Dispose();
                return false;
            }
            return Load(player);
        }

        /// <summary>
        /// Nothing beyond the wave player's own work is done when playback starts, pauses or stops.
        /// </summary>
        protected override void Started()
        {
        }

        protected override void Paused()
        {
        }

        protected override void Stopped()
        {
        }
    }

    /// <summary>
    /// ILDWavePlayer over NAudio's WaveOutEvent.
    /// </summary>
    internal sealed class WindowsWavePlayer : ILDWavePlayer
    {
        private WaveStream _source;
        private WaveOutEvent _output;
        /// <summary>
        /// Set by the first Play and never cleared, so a player that has played reports Stopped
        /// rather than NotPlaying, even after Dispose.
        /// </summary>
        private bool _started;

        public event EventHandler<EventArgs> PlaybackStopped;

        /// <summary>
        /// Kept apart from the output so that a volume set before Play is applied when Play creates
        /// the device.
        /// </summary>
        private float _volume = 1;

        public float Volume
        {
            get => _volume;
            set
            {
                _volume = value;
                if (_output != null)
                    _output.Volume = value;
            }
        }
        public bool DynamicGain { get; set; }

        /// <summary>
        /// With no output the switch sees null, and NAudio's Stopped state also falls through to
        /// the default arm.
        /// </summary>
        public LDPlaybackState PlaybackState => _output?.PlaybackState switch
        {
            NAudio.Wave.PlaybackState.Playing => LDPlaybackState.Playing,
            NAudio.Wave.PlaybackState.Paused => LDPlaybackState.Paused,
            _ => _started ? LDPlaybackState.Stopped : LDPlaybackState.NotPlaying,
        };

        public TimeSpan CurrentTime
        {
            get => _source?.CurrentTime ?? TimeSpan.Zero;
            set
            {
                // Clamped to 0..TotalTime: 90 s on a 60 s record seeks to 60 s, and -5 s seeks to
                // 0.
                if (_source != null)
                    _source.CurrentTime = value < TimeSpan.Zero ? TimeSpan.Zero : value > _source.TotalTime ? _source.TotalTime : value;
            }
        }

        public TimeSpan TotalTime => _source?.TotalTime ?? TimeSpan.Zero;

        public void Init(Stream source, bool dynamicGain)
        {
            DynamicGain = dynamicGain;
            _source = LDAudioPlayer.OpenAudio(source) ?? throw new InvalidDataException("Not a wave or Ogg sound record.");
        }

        public void Play()
        {
            if (_source == null)
                return;
            // The device is created once per player. Its PlaybackStopped is relayed with this
            // player as sender.
            if (_output == null)
            {
                _output = new WaveOutEvent();
                _output.Init(_source);
                _output.PlaybackStopped += (s, e) => PlaybackStopped?.Invoke(this, EventArgs.Empty);
            }
            _output.Volume = Volume;
            _started = true;
            _output.Play();
        }

        public void Pause() => _output?.Pause();

        public void Stop()
        {
            _output?.Stop();
            // The rewind makes the next Play start from the beginning, while Pause keeps the
            // position.
            if (_source != null)
                _source.CurrentTime = TimeSpan.Zero;
        }

        public void Dispose()
        {
            // The output is released before the stream it reads from.
            _output?.Dispose();
            _output = null;
            _source?.Dispose();
            _source = null;
        }
    }
}
