/*
 * Holds one calibration-check record with its timestamp, reference, per-axis RMS values and
 * results, but ToJson writes only OrginalString, wrapped in square brackets.
 */
using System;
using System.Text;
using System.Linq;
#pragma warning disable 1591
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class CalCheckRecord
    {
        public DateTime timestamp;
        public double reference;
        public double xRms, yRms, zRms;
        public CalCheckResult xResult, yResult, zResult;
        public string OrginalString;

        public void ToJson(StringBuilder sb)
        {
            sb.Append("[");
            sb.Append(OrginalString);
            sb.Append("]");
            
        }
    }
}
