/*
 * Holds the header fields shared by measurement records and reads them from an MfcArchive; saving
 * is not supported. Serialize reads schema, sub-schema, type, name, counts, bandwidth and the
 * averaging flag in a fixed order, and SubType and Positions are present only when the schema is
 * above 1. The Serialize methods are virtual, so derived measures read this header first and then
 * their own fields.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public class MeasureBase : IArchive
    {
        public int Schema { get; set; }

        public int SubSchema { get; set; }

        public string Name { get; set; }

        public int Id { get; set; }

        public MeasureType Type { get; set; }

        public MeasureSubType SubType { get; set; }

        public uint TotalCount { get; set; }

        public uint AverageCount { get; set; }

        public uint Positions { get; set; }

        public int Bandwidth { get; set; }

        public bool IncludeInAvg { get; set; }

        #region "Methods"
        /// <summary>
        /// Maps Bandwidth codes 1, 2 and 3 to octave labels; any other value, including 0, returns
        /// an empty string.
        /// </summary>
        public virtual string GetBandwidthAsString()
        {
            string bwStr = "";

            switch (this.Bandwidth)
            {
                case 1:
                    bwStr = "1/1 Octave";
                    break;
                case 2:
                    bwStr = "1/3 Octave";
                    break;
                case 3:
                    bwStr = "1/1 & 1/3 Octave";
                    break;
                default:
                    bwStr = "";
                    break;
            }

            return bwStr;
        }
        #endregion

        #region "IArchive Members"
        /// <summary>
        /// Casts to MfcArchive and dispatches through the virtual overload, so a derived class's
        /// reader runs. Other archive types are ignored.
        /// </summary>
        public virtual void Serialize(IArchive ar)
        {
            MfcArchive m_ar = ar as MfcArchive;
            if (m_ar != null)
            {
                this.Serialize(m_ar);
            }
        }

        /// <summary>
        /// The archive is read strictly in sequence, so the schema-dependent reads below must stay
        /// in this order to match the stream.
        /// </summary>
        public virtual void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }

            int schema = 0;
            int subSchema = 0;
            int tmpInt = 0;
            uint tmpUint = 0;
            bool tmpBool = false;
            string tmpStr = string.Empty;

            ar.Read(out schema);
            this.Schema = schema;

            ar.Read(out subSchema);
            this.SubSchema = subSchema;

            ar.Read(out tmpInt);
            this.Type = (MeasureType)tmpInt;

            // SubType is stored only for schemas above 1; for older records it keeps its previous
            // value.
            if (schema > 1)
            {
                ar.Read(out tmpInt);
                this.SubType = (MeasureSubType)tmpInt;
            }

            ar.Read(out tmpStr);
            this.Name = tmpStr;

            ar.Read(out tmpUint);
            this.TotalCount = tmpUint;

            ar.Read(out tmpUint);
            this.AverageCount = tmpUint;

            // Positions is likewise present only for schemas above 1 and sits between AverageCount
            // and Bandwidth in the stream.
            if (schema > 1)
            {
                ar.Read(out tmpUint);
                this.Positions = tmpUint;
            }

            ar.Read(out tmpInt);
            this.Bandwidth = tmpInt;

            ar.Read(out tmpBool);
            this.IncludeInAvg = tmpBool;
        }
        #endregion
    }
}
