/*
 * Entity mapping for a measurement setup that may combine a microphone, a coupler and a mastoid,
 * and that collects every result row recorded with it. The same eleven result collections appear
 * on TestSuiteResult, so each result row hangs off both a test suite result and a receiver set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class ReceiverSet
    {
        /// <summary>
        /// Collections start empty, so results can be attached to a new receiver set before it is
        /// saved.
        /// </summary>
        public ReceiverSet()
        {
            BroadBandResults = new HashSet<BroadBandResult>();
            CrossTalkResults = new HashSet<CrossTalkResult>();
            DistortionResults = new HashSet<DistortionResult>();
            FreqModulationResults = new HashSet<FreqModulationResult>();
            FrequencyResults = new HashSet<FrequencyResult>();
            HearingLevelResults = new HashSet<HearingLevelResult>();
            LinearityResults = new HashSet<LinearityResult>();
            NarrowBandResults = new HashSet<NarrowBandResult>();
            PulseResults = new HashSet<PulseResult>();
            SpeechDistortionResults = new HashSet<SpeechDistortionResult>();
            SpeechResults = new HashSet<SpeechResult>();
        }
    
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        /// <summary>
        /// All three equipment ids are nullable, so a receiver set may omit any of them, and the
        /// matching navigation property is then null.
        /// </summary>
        public Nullable<long> MicrophoneId { get; set; }
        public Nullable<long> CouplerId { get; set; }
        public Nullable<long> MastoidId { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        /// <summary>
        /// NarrowBandResult, PulseResult and SpeechResult hold a non-nullable ReceiverSetId, so
        /// none of them can be saved without a receiver set.
        /// </summary>
        public virtual ICollection<BroadBandResult> BroadBandResults { get; set; }
        public virtual Coupler Coupler { get; set; }
        public virtual ICollection<CrossTalkResult> CrossTalkResults { get; set; }
        public virtual ICollection<DistortionResult> DistortionResults { get; set; }
        public virtual ICollection<FreqModulationResult> FreqModulationResults { get; set; }
        public virtual ICollection<FrequencyResult> FrequencyResults { get; set; }
        public virtual ICollection<HearingLevelResult> HearingLevelResults { get; set; }
        public virtual ICollection<LinearityResult> LinearityResults { get; set; }
        public virtual Mastoid Mastoid { get; set; }
        public virtual Microphone Microphone { get; set; }
        public virtual ICollection<NarrowBandResult> NarrowBandResults { get; set; }
        public virtual ICollection<PulseResult> PulseResults { get; set; }
        public virtual ICollection<SpeechDistortionResult> SpeechDistortionResults { get; set; }
        public virtual ICollection<SpeechResult> SpeechResults { get; set; }
    }
}
