/*
 * Exposes overload count and duration, overall and for the OBA bands, reading the record's
 * OverLoads block on every access. HasOBA is true when the full-octave option is purchased and its
 * spectra have a positive band width, or when the same holds for the third-octave option; && binds
 * tighter than ||, which produces this pairing.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    public class OverloadsDefinition {
        private SlmRecord model;

        public OverloadsDefinition(SlmRecord record) {
            model = record;
        }

        public int Count { get { return model.OverLoads.count; } }

        public double Duration { get { return model.OverLoads.duration; } }

        public int OBACount { get { return model.OverLoads.OBAcount; } }

        public double OBADuration { get { return model.OverLoads.OBAduration; } }

        public bool HasOBA { get => (this.model.PurOptions & (uint)PurchasedOption.FullOctave) > 0 && this.model.FullOctaveSpectra.bandWidth > 0
                                    || (this.model.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0 && this.model.ThirdOctaveSpectra.bandWidth > 0; }
    }
}
