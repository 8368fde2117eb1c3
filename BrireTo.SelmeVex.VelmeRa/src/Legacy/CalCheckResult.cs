/*
 * Four results numbered 0 to 3, with good as the default 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum CalCheckResult
    {
        good = 0,
        tooHigh = 1,
        tooLow = 2,
        invalid = 3
    }
}
