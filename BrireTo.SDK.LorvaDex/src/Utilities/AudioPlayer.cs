using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Plays one sound record through a platform wave player. A derived class loads the audio into
    /// its own ILDWavePlayer and hands it to Load(ILDWavePlayer); the volume set before a load is
    /// applied to each new player.
    /// </summary>
    public abstract class AudioPlayer
    {
        protected ILDWavePlayer _player;
        private double _volume = 1;

        public event TimeUpdates TimesUpdated;

        protected void UpdateTimes(TimeUpdateEventArgs e)
        {
            TimesUpdated?.Invoke(this, e);
        }

        public double Volume
        {
            get => _volume;
            set
            {
                _volume = value;
                if (_player != null)
                {
                    _player.Volume = (float)value;
                }
            }
        }

        public virtual TimeSpan Position
        {
            get => _player?.CurrentTime ?? TimeSpan.Zero;
            set
            {
                if (_player != null)
                {
                    _player.CurrentTime = value;
                }
                UpdateTimes(new TimeUpdateEventArgs { Position = Position, Total = Length });
            }
        }

        public virtual TimeSpan Length => _player?.TotalTime ?? TimeSpan.Zero;

        /// <summary>
        /// Run time in milliseconds of the audio now loaded; dataSource is not read.
        /// </summary>
        public virtual double GetStreamRunTime(Stream dataSource)
        {
            return Length.TotalMilliseconds;
        }

        public virtual bool Load(byte[] buffer)
        {
            return Load(buffer == null ? null : new MemoryStream(buffer));
        }

        /// <summary>
        /// This base has no wave player to read a stream with: it closes what is loaded and
        /// reports failure. Load(null) unloads.
        /// </summary>
        public virtual bool Load(Stream source)
        {
            Close();
            return false;
        }

        /// <summary>
        /// Takes over an initialised wave player in place of the current one.
        /// </summary>
        protected bool Load(ILDWavePlayer player)
        {
            if (!ReferenceEquals(player, _player))
            {
                Close();
            }
            _player = player;
            if (_player == null)
            {
                return false;
            }
            _player.Volume = (float)_volume;
            _player.PlaybackStopped += Player_PlaybackStopped;
            UpdateTimes(new TimeUpdateEventArgs { Position = Position, Total = Length });
            return true;
        }

        public void Play()
        {
            if (_player == null)
            {
                return;
            }
            _player.Play();
            Started();
        }

        public void Pause()
        {
            if (_player == null)
            {
                return;
            }
            _player.Pause();
            Paused();
        }

        public void Stop()
        {
            if (_player == null)
            {
                return;
            }
            _player.Stop();
            Stopped();
            UpdateTimes(new TimeUpdateEventArgs { Position = Position, Total = Length });
        }

        /// <summary>
        /// Stops and releases the wave player; nothing is loaded afterwards.
        /// </summary>
        public void Close()
        {
            var player = _player;
            _player = null;
            if (player != null)
            {
                player.PlaybackStopped -= Player_PlaybackStopped;
                player.Stop();
                player.Dispose();
            }
        }

        private void Player_PlaybackStopped(object sender, EventArgs e)
        {
            Stopped();
            UpdateTimes(new TimeUpdateEventArgs { Position = Position, Total = Length });
        }

        protected abstract void Started();
        protected abstract void Paused();
        protected abstract void Stopped();
    }
}
