/*
 * Kinds of edit band: excluded ranges, or ranges shifted by an offset.
 */
namespace BrireTo.SelmeVex.GalviLia.Models
{
    public enum EditBandType
    {
        Exclusion,
        Adjustment
    }
}
