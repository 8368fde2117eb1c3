/*
 * Picks an audio stream reader by sniffing the first bytes of the source, rewinding it before and
 * after the read. A "riff" header gives a wave stream and an "ogg" header gives an Ogg stream,
 * each set to 0 dB volume.
 */
using System;
using System.IO;
using System.Text;

namespace BrireTo.Tools.WinSpecific.Utilities
{
    public class AudioStreamFactory : IAudioStreamFactory
    {
        public IAudioStream GetStream(Stream source)
        {
            IAudioStream rtn = null;
            byte[] hdr = new byte[4];
            source.Seek(0, SeekOrigin.Begin);
            source.Read(hdr, 0, 4);
            source.Seek(0, SeekOrigin.Begin);
            // The header bytes are lowercased before comparing, so case doesn't matter. Any other
            // header leaves the result null.
            if (System.Text.Encoding.ASCII.GetString(hdr, 0, 4).ToLower() == "riff") rtn = new WaveAudioStream(source, false);
            else if (System.Text.Encoding.ASCII.GetString(hdr, 0, 3).ToLower() == "ogg") rtn = new OggAudioStream(source, false);
            if (rtn != null) rtn.Volume_dB = 0.0f;
            return rtn;
        }
    }
}
