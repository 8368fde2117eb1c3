/*
 * Wraps the Ogg stream base type as an IAudioStream that starts at 0 dB volume and reports itself
 * as compressed.
 */
using LDAudioStreaming;
using System.IO;

namespace BrireTo.Tools.WinSpecific.Utilities
{
    public class OggAudioStream : LDOggStream, IAudioStream
    {
        public OggAudioStream(Stream data, bool dynamicGain = false) : base(data, dynamicGain)
        {
            Volume_dB = 0;
        }
        public bool Compressed => true;

        float IAudioStream.Volume_dB { get => Volume_dB; set => Volume_dB = value; }
    }
}
