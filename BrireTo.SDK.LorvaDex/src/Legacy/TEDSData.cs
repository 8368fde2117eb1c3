/*
 * Holds transducer data for the X, Y and Z axes and writes it as a "TEDS" JSON property whose
 * object has one entry per axis, each produced by TEDSAxisData.ToJson. The output is a property,
 * not a standalone object, so the caller must already be inside an object and handle the
 * surrounding commas. EditBandData is a plain holder with no behaviour here.
 */
using System;
using System.Globalization;
using System.Text;

#pragma warning disable 1591
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class TEDSData
    {
        public TEDSAxisData X_axis { get; set; }
        public TEDSAxisData Y_axis { get; set; }
        public TEDSAxisData Z_axis { get; set; }

        /// <summary>
        /// Creating all three axes up front lets ToJson run on a new instance; setting an axis to
        /// null through its public setter makes ToJson throw a NullReferenceException.
        /// </summary>
        public TEDSData()
        {
            X_axis = new TEDSAxisData();
            Y_axis = new TEDSAxisData();
            Z_axis = new TEDSAxisData();
        }

        public void ToJson(StringBuilder sb)
        {
            sb.Append(@"""TEDS"": {""X"":");
            this.X_axis.ToJson(sb);
            sb.Append(@",""Y"":");
            this.Y_axis.ToJson(sb);
            sb.Append(@",""Z"":");
            this.Z_axis.ToJson(sb);
            sb.Append('}');
        }
    }

    public class TEDSAxisData
    {
        public bool   Valid         { get; set; }
        public string Manufacturer  { get; set; }
        public string ModelNumber   { get; set; }
        public string VersionLetter { get; set; }
        public int    VersionNumber { get; set; }
        public string SerialNumber  { get; set; }
        public double Sensitivity   { get; set; }

        public void ToJson(StringBuilder sb)
        {
            sb.Append('{');
            // Valid is written as the quoted string "true" or "false", lowered from bool.ToString,
            // rather than as a JSON boolean.
            sb.AppendFormat("\"Valid\":\"{0}\",", Valid.ToString().ToLower());
            // Manufacturer is inserted between quotes as-is; a null value formats as an empty
            // string.
            sb.AppendFormat("\"Manufacturer\":\"{0}\",", Manufacturer);
            // ModelNumber and SerialNumber are written without quotes, so they form valid JSON
            // only when they hold numeric text; unset, they are written as null.
            sb.AppendFormat("\"ModelNumber\":{0},", ModelNumber ?? "null");
            // The first character of VersionLetter is written as its character code, "A" gives 65;
            // unset or empty gives 0.
            sb.AppendFormat("\"VersionLetter\":{0},", string.IsNullOrEmpty(VersionLetter) ? 0 : (int)VersionLetter[0]);
            sb.AppendFormat("\"VersionNumber\":{0},", VersionNumber);
            sb.AppendFormat("\"SerialNumber\":{0},", SerialNumber ?? "null");
            // Sensitivity uses invariant-culture default formatting.
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"Sensitivity\":{0}", Sensitivity);
            sb.Append('}');
        }
    }

    public class EditBandData
    {
        public Double Start     { get; set; }
        public Double Width     { get; set; }
        public Int32 EditBadType { get; set; }
        public Double Offset    { get; set; }
        public String Tooltip   { get; set; }

        public EditBandData() { }
    }
}
