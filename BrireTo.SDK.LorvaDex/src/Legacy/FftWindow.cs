/*
 * FFT window choice: Hanning 0, FlatTop 1, Rectangle 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftWindow
{
    Hanning,
    FlatTop,
    Rectangle
}
