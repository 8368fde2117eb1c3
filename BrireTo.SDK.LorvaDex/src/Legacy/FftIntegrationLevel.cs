/*
 * FFT integration choice: None 0, Single 1, Double 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftIntegrationLevel
{
    None,
    Single,
    Double
}
