using System;

namespace LDAudioStreaming
{
    public partial class LDWaveStream
    {
        protected override unsafe void applyVolume(byte* data, int length, float volume)
        {
            // 16-bit samples are scaled and clamped to the short range.
            short* samples = (short*)data;
            for (int i = 0; i < length / 2; i++)
                samples[i] = (short)Math.Min(Math.Max(samples[i] * volume, short.MinValue), short.MaxValue);
        }
    }
}
