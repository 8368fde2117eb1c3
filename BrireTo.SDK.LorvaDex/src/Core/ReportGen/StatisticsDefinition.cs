/*
 * Builds a statistical level table for a report. For each index from 0 up to
 * SlmConstants.LN_COUNT, the constructor adds one caption and one value, so Labels[i] always pairs
 * with Values[i] unless a caller replaces or edits the public lists.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class StatisticsDefinition
    {
        private SlmRecord model;

        public StatisticsDefinition(SlmRecord record)
        {
            this.model = record;

            this.Labels = new List<string>();
            this.Values = new List<double>();

            for (int i = 0; i < SlmConstants.LN_COUNT; ++i)
            {
                Labels.Add(GetLnLabel(i));
                Values.Add(GetLn(i));
            }
        }

        public List<string> Labels { get; set; }
        public List<double> Values { get; set; }

        public string LNLbl
        {
            get
            {
                // The caption is the literal "LNF" whenever IsFrenchNf30Active returns true;
                // otherwise it is built from the RMS weighting and the detector index.
                return (!this.model.IsFrenchNf30Active())
                    ? SlmLegacy.MakeLWeightDetectorString((int)this.model.RmsWeightIndex, (int)this.model.DetectorIndex)
                    : "LNF";
            }
        }

        public double GetLn(int index)
        {
            // The second argument is true when the record's Ln table version is at or below
            // SlmConstants.LegacyLnTableVersion.
            return this.model.GetLn(index, (this.model.LnInfo.version <= SlmConstants.LegacyLnTableVersion), false);
        }

        public string GetLnLabel(int index)
        {
            // Recomputes LNLbl on each call and appends the level value formatted N1; for example,
            // a caption L and value 90 give "L 90.0".
            return this.LNLbl + " " + this.model.LnValues[index].ToString("N1");
        }
    }
}
