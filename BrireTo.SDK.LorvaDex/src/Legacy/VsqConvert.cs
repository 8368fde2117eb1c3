/*
 * Two-choice switch: None leaves values unchanged, VsqAsdB selects the dB form.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum VsqConvert
    {
        None,
        VsqAsdB
    }
}
