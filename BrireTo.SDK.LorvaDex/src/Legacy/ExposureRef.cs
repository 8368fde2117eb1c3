/*
 * Reference choices R2_8 through R5_0, numbered 0 to 3.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum ExposureRef
{
    R2_8,
    R2_5,
    R4_0,
    R5_0
}
