/*
 * Regression ranges by index: R50 is 0, through R200 at 4.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftRegressionRange
{
    R50,
    R75,
    R100,
    R150,
    R200,
}
