/// <summary>
/// Readable audio source with settable Position and dB volume, plus Length, sample size and a
/// compression flag.
/// </summary>
public interface IAudioStream
{
    int Read(byte[] buffer, int offset, int length);
    long Length { get; }
    int SampleSize { get; }
    bool Compressed { get; }
    float Volume_dB { get; set; }
    long Position { get; set; }
}
