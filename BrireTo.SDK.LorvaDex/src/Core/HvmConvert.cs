/*
 * Decodes a stored level as 2 raised to value/512. The result is divided for integrated readings
 * and capped at 1842000000.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class HvmConvert : TaldeFen
    {
        public static float GetLevelInMeters(double value, IntMethod integration = IntMethod.None)
        {
            double ret = 0;
            var conv = value / 512;

            ret = Math.Pow(2, conv);

            // Example: value 5120 gives 1024, then Single integration gives 102.4 and any other
            // non-None method gives 10.24.
            if(integration != IntMethod.None && ret < 1842000000)
            {
                ret /= (integration == IntMethod.Single ? 10 : 100);
            }
            else if (ret >= 1842000000)
                ret = 1842000000;

            return (float)ret;
        }
    }
}
