/*
 * Holds the header fields shared by stored measurements and reads them from an MFC archive in a
 * fixed order. The subtype and the position count are present only for schema versions above 1.
 * Derived types such as MeasureFft call this read first and continue from where it stops. Writing
 * is not supported.
 */
using System;
using BrireTo.SelmeVex.VelmeRa.Archive;
using Newtonsoft.Json;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class MeasureBase : IArchive
    {
        public Int32 Schema { get; set; }
        public Int32 SubSchema { get; set; }
        public string Name { get; set; }
        public Int32 Id { get; set; }
        public MeasureType Type { get; set; }
        public MeasureSubType SubType { get; set; }
        public UInt32 TotalCount { get; set; }
        public UInt32 AverageCount { get; set; }
        public UInt32 Positions { get; set; }
        public Int32 Bandwidth { get; set; }
        public bool IncludeInAvg { get; set; }


        /// <summary>
        /// Matches the raw Bandwidth integer against three MeasureBandwidth values; any other
        /// number gives an empty string.
        /// </summary>
        public virtual string GetBandwidthAsString()
        {
            string bw = "";

            switch (Bandwidth)
            {
                case (int) MeasureBandwidth.OneOctave:
                    bw = "1/1 Octave";
                    break;
                case (int) MeasureBandwidth.ThirdOctave:
                    bw = "1/3 Octave";
                    break;
                case (int) MeasureBandwidth.FullThird:
                    bw = "1/1 & 1/3 Octave";
                    break;
                default :
                    bw = "";
                    break;
            }
            return bw;
        }

        #region serialization - convert to IArchive
        /// <summary>
        /// Convert to IArchive
        /// </summary>
        /// <param name="ar"></param>
        public virtual void Serialize(IArchive ar)
        {
            // Any archive other than an MfcArchive is ignored, and the properties stay unchanged.
            var mfcAr = ar as MfcArchive;
            if (mfcAr == null)
                return;

            Serialize(mfcAr);
        }

        /// <summary>
        /// Read the base measurement data from an MFC archive
        /// </summary>
        /// <param name="ar"> the archiveto serialize</param>
        public virtual void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
                throw new NotImplementedException();

            Int32 i32Val;
            Int32 f32Val;
            Int32 measType;
            UInt32 u32Val;
            Boolean b32Val;
            string tmpStr = String.Empty;

            /* Schema version */
            ar.Read(out i32Val);
            // i32Val keeps the schema value from here on, and both schema checks below test it, so
            // it must not be reused before them.
            Schema = i32Val;

            /* SubSchema version */
            ar.Read(out f32Val);
            SubSchema = f32Val;

            /* type */
            ar.Read(out measType);
            // The stored number is cast without a range check, so an unknown value becomes an
            // undefined MeasureType.
            Type = (MeasureType)measType;

            /* Only when schema > 1 */
            if (i32Val > 1)
            {
                /* subtype */
                ar.Read(out measType);
                SubType = (MeasureSubType)measType;
            }

            /* name */
            ar.Read(out tmpStr);
            Name = tmpStr;

            /* total */
            ar.Read(out u32Val);
            TotalCount = u32Val;

            /* count */
            ar.Read(out u32Val);
            AverageCount = u32Val;

            /* Only when schema > 1 */
            if (i32Val > 1)
            {
                /* positions */
                ar.Read(out u32Val);
                // Schemas of 1 or less leave Positions at its previous value, which MeasureFft
                // reads back as its line count.
                Positions = u32Val;
            }

            /* bandwidth */
            ar.Read(out measType);
            // Stored as a raw int; MeasureFft reinterprets this same field as an FftFrequencySpan.
            Bandwidth = measType;
            /* include in average */
            ar.Read(out b32Val);
            IncludeInAvg = b32Val;

        }
        #endregion serialization - convert to IArchive
    }
}
