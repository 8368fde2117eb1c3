/// <summary>
/// Single method that turns a System.IO.Stream into an IAudioStream.
/// </summary>
public interface IAudioStreamFactory
{
    IAudioStream GetStream(System.IO.Stream source);
}
