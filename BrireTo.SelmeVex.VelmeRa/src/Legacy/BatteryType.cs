using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Type of batteries used
    /// </summary>
    public enum BatteryType
    {
        /// <summary>
        /// Alkaline is 0, NiMH is 1 and Lithium is 2. Keep this order.
        /// </summary>
        Alkaline = 0,
        NiMH,
        Lithium
    };
}
