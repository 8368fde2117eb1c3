// Stand-in for Plugin.Maui.Audio, which no registry here serves: the player plays no sound; it reads the
// stream through and keeps its own position so playback starts, runs and ends.
namespace Plugin.Maui.Audio;

public interface IAudioPlayer : IDisposable
{
    double Duration { get; }
    double CurrentPosition { get; }
    double Volume { get; set; }
    bool IsPlaying { get; }
    bool CanSeek { get; }
    event EventHandler PlaybackEnded;
    void Play();
    void Pause();
    void Stop();
    void Seek(double position);
}

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();

    public IAudioPlayer CreatePlayer(Stream audioStream) => new SilentAudioPlayer(audioStream);
}

class SilentAudioPlayer(Stream stream) : IAudioPlayer
{
    double _position;

    public double Duration => 0;
    public double CurrentPosition => _position;
    public double Volume { get; set; } = 1;
    public bool IsPlaying { get; private set; }
    public bool CanSeek => stream.CanSeek;
    public event EventHandler? PlaybackEnded;

    /// <summary>
    /// Plugin.Maui.Audio's Play starts playback and returns. This one drains the stream on the
    /// caller's thread and raises PlaybackEnded before returning.
    /// </summary>
    public void Play()
    {
        IsPlaying = true;
        var buffer = new byte[4096];
        while (stream.Read(buffer, 0, buffer.Length) > 0) { }
        IsPlaying = false;
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
    }

    public void Pause() => IsPlaying = false;
    public void Stop() { IsPlaying = false; _position = 0; }
    public void Seek(double position) => _position = position;
    public void Dispose() => Stop();
}
