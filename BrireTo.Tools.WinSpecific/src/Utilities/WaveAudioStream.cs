using LDAudioStreaming;
using System.IO;

namespace BrireTo.Tools.WinSpecific.Utilities
{
    /// <summary>
    /// A RIFF WAVE file as an audio stream, the uncompressed counterpart of OggAudioStream.
    /// </summary>
    public class WaveAudioStream : LDWaveStream, IAudioStream
    {
        public WaveAudioStream(Stream data, bool dynamicGain = false) : base(data, dynamicGain)
        {
            Volume_dB = 0;
        }
        public bool Compressed => false;

        float IAudioStream.Volume_dB { get => Volume_dB; set => Volume_dB = value; }
    }
}
