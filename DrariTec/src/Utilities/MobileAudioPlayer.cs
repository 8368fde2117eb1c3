/*
 * Plays wave audio loaded from a byte array or a stream. Each load wraps the data in a
 * MobileWavePlayer and hands it to the base AudioPlayer's Load. Before that, Close runs, the new
 * player is initialised, and its TickUpdate is subscribed to Timer_Tick, which reports the current
 * position and length through UpdateTimes. Position and Length read the base _player only when it
 * is a MobileWavePlayer reporting CanAccess; otherwise they give zero.
 */
using System;
using BrireTo.SDK.LorvaDex.Utilities;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;


namespace DrariTec.Utilities
{
    public class MobileAudioPlayer : AudioPlayer
    {
        public MobileAudioPlayer()
        {
        }


        private void Timer_Tick(object sender, EventArgs e)
        {
            UpdateTimes(new TimeUpdateEventArgs() { Position = Position, Total = Length });
        }


        public static MemoryStream GetAudioStreamFromBuffer(byte[] buffer)
        {
            return new MemoryStream(buffer);
        }

        /// <summary>
        /// While the player is not accessible, setting this leaves the playback position unchanged
        /// but still raises a time update, with no Position or Total set.
        /// </summary>
        public override TimeSpan Position
        {
            get
            {
                TimeSpan result = TimeSpan.FromSeconds(0);
                if ((_player as MobileWavePlayer)?.CanAccess == true)
                {
                    result = _player?.CurrentTime ?? TimeSpan.Zero;
                }
                return result;
            }
            set
            {
                if ((_player as MobileWavePlayer)?.CanAccess == true)
                {
                    if (_player != null)
                        _player.CurrentTime = value;
                }
                UpdateTimes(new TimeUpdateEventArgs() { });
            }
        }
        public override TimeSpan Length
        {
            get
            {

                TimeSpan result = TimeSpan.FromSeconds(0);
                if ((_player as MobileWavePlayer)?.CanAccess == true)
                {
                    result = _player?.TotalTime ?? TimeSpan.Zero;
                }
                return result;
            }
        }

        /// <summary>
        /// Ignores dataSource and returns the length of the audio already loaded, in milliseconds.
        /// For example, 2.5 s gives 2500, and it gives 0 when nothing is accessible.
        /// </summary>
        public override double GetStreamRunTime(Stream dataSource)
        {
            return Length.TotalMilliseconds;
        }



        /// <summary>
        /// The MemoryStream wraps the buffer rather than copying it, and a null buffer makes its
        /// constructor throw ArgumentNullException.
        /// </summary>
        public override bool Load(byte[] buffer)
        {
            bool result = false;

            MemoryStream memStream = new MemoryStream(buffer);
            if (memStream != null)
            {
                memStream.Position = 0;

                MobileWavePlayer newWavePlayer = new MobileWavePlayer();
                Close();
                newWavePlayer.Init(memStream, false);
                newWavePlayer.TickUpdate += Timer_Tick;
                result = Load(newWavePlayer as ILDWavePlayer);
            }

            return result;

        }

        /// <summary>
        /// A null source returns false without closing the current player. The source is passed on
        /// as it is and rewound to the start, so it must be seekable.
        /// </summary>
        public override bool Load(Stream source)
        {
            bool result = false;

            Stream memStream = source;
            if (memStream != null)
            {
                memStream.Position = 0;

                MobileWavePlayer newWavePlayer = new MobileWavePlayer();
                Close();
                newWavePlayer.Init(memStream, false);
                newWavePlayer.TickUpdate += Timer_Tick;
                result = Load(newWavePlayer as ILDWavePlayer);
            }
            return result;

        }


        protected override void Paused()
        {
        }

        protected override void Stopped()
        {
        }

        protected override void Started()
        {
        }
    }
}
