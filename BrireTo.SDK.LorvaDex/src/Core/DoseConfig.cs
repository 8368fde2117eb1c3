/*
 * Dose configuration presets numbered 0 to 6 in declared order, each with its display name and
 * Custom last.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DoseConfig
    {
        [DisplayString("OSHA PEL")] OSHA_PEL,
        [DisplayString("OSHA HC")] OSHA_HC,
        [DisplayString("ACGIH")] ACGIH,
        [DisplayString("NIOSH")] NIOSH,
        [DisplayString("ISO 9612")] ISO_9612,
        [DisplayString("Canada")] Canada,
        [DisplayString("Custom")] Custom,
    }
}
