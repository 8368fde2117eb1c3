using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Enum indicating state of back light on the GUI display
    /// </summary>
    public enum BackLight
    {
        /// <summary>
        /// Off is 0, Dim is 1 and Bright is 2 by declared order.
        /// </summary>
        Off = 0,
        Dim,
        Bright
    };
}
