/*
 * Dose modes numbered 0 to 2; only Iso has a display name.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DoseMode
    {
        Dose,
        [DisplayString(Name = "ISO")] Iso,
        Leq
    }
}
