using System;

namespace BrireTo.SelmeVex.G4.Models
{
    /// <summary>
    /// Average and Max are separate bits, so an average leaf never tests as a max leaf.
    /// </summary>
    [Flags]
    public enum LeafType
    {
        /// <summary>
        /// Overall is zero, so combining with it adds nothing: OverallRoot equals Root.
        /// </summary>
        Overall = 0,
        Meas = 1,
        Root = 2,
        Max = 4,
        Average = 8,

        OverallRoot = Overall | Root,
        MeasRoot = Meas | Root,
        OverallAvg = Overall | Average,
        OverallMax = Overall | Max,
        MeasAvg = Meas | Average,
        MeasMax = Meas | Max
    }
}
