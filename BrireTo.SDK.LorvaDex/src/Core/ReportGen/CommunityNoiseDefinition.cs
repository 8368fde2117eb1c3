/*
 * Exposes the LDN and LDEN figures and their day, evening and night parts for a report by
 * delegating every property to the wrapped SlmRecord. Nothing is cached, so each read calls the
 * record again and reflects later changes to it.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    public class CommunityNoiseDefinition {
        private SlmRecord model;
        public CommunityNoiseDefinition(SlmRecord record) {
            model = record;
        }
        public double LDN {
            get { return model.GetLdn(); }
        }

        public double LDNDay {
            get { return this.model.GetLdnDay(); }
        }

        public double LDNNight {
            get { return this.model.GetLdnNight(); }
        }


        public double LDEN {
            get { return model.GetLden(); }
        }

        public double LDENDay {
            get { return this.model.GetLdenDay(); }
        }

        public double LDENEve {
            get { return this.model.GetLdenEve(); }
        }

        public double LDENNight {
            get { return this.model.GetLdenNight(); }
        }
    }
}
