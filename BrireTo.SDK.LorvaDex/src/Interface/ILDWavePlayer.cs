/*
 * Plays audio from a stream: Init takes the source and the dynamic-gain choice, then Play, Pause
 * and Stop drive it, with volume, position and a stop event.
 */
using System;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILDWavePlayer : IDisposable
{
	float Volume { get; set; }
	LDPlaybackState PlaybackState { get; }
	TimeSpan CurrentTime { get; set; }
	TimeSpan TotalTime { get; }
	bool DynamicGain { get; set; }
	event EventHandler<EventArgs> PlaybackStopped;
	void Init(Stream source, bool dynamicGain);
	void Pause();
	void Play();
	void Stop();
}
