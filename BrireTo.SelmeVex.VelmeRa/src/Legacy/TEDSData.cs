/*
 * Groups per-axis TEDS data for X, Y and Z, each created in the constructor, and writes them as
 * JSON.
 */
using System.Linq;
using System.Text;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public class TEDSData
    {
        public TEDSAxisData X_axis { get; set; }
        public TEDSAxisData Y_axis { get; set; }
        public TEDSAxisData Z_axis { get; set; }

        public TEDSData()
        {
            X_axis = new TEDSAxisData();
            Y_axis = new TEDSAxisData();
            Z_axis = new TEDSAxisData();
        }

        /// <summary>
        /// Writes a "TEDS" property fragment rather than a complete object, so the caller must
        /// supply the surrounding braces and commas.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append("\"TEDS\": {\"X\":");
            X_axis.ToJson(sb);
            sb.Append(",\"Y\":");
            Y_axis.ToJson(sb);
            sb.Append(",\"Z\":");
            Z_axis.ToJson(sb);
            sb.Append('}');
        }
    }
}
