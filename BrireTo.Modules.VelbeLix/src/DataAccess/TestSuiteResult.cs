/*
 * Entity mapping for one test run on an audiometer, holding its name, technician, standard,
 * channel, room conditions, status and optional blobs for results, selected tests and flags. It is
 * the parent of the eleven per-test result collections, and each result row also carries its own
 * receiver set id, so results in one run may point at different receiver sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class TestSuiteResult
    {
        /// <summary>
        /// The eleven collections start empty, so result rows can be added to a new test run before
        /// it is saved; NarrowBandResult, PulseResult and SpeechResult each hold a non-nullable
        /// TestSuiteResultId, so every one of them must name its run.
        /// </summary>
        public TestSuiteResult()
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
        /// TestDate is a nullable long here, unlike the 16-character string in AmbientLevelData.
        /// </summary>
        public Nullable<long> TestDate { get; set; }
        
        [StringLength(2147483647)]
        public string TestName { get; set; }
        
        [StringLength(2147483647)]
        public string Technician { get; set; }
        
        [StringLength(2147483647)]
        public string Description { get; set; }
        public Nullable<int> TestStandard { get; set; }
        /// <summary>
        /// AudiometerId is non-nullable and backs the Audiometer navigation, while FamilyId has no
        /// navigation property in this class.
        /// </summary>
        public long AudiometerId { get; set; }
        public long FamilyId { get; set; }
        public Nullable<int> Channel { get; set; }
        
        /// <summary>
        /// The room readings are optional single-precision real columns, and each may be null on
        /// its own.
        /// </summary>
        [Column(TypeName = "real")]
        public Nullable<float> Temperature { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> Humidity { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> Pressure { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> Elevation { get; set; }
        public Nullable<int> Status { get; set; }
        
        /// <summary>
        /// The result, selection and flag blobs carry no Required attribute, so any of them may be
        /// null.
        /// </summary>
        [MaxLength(2147483647)]
        public byte[] TestResults { get; set; }
        
        [MaxLength(2147483647)]
        public byte[] TestsSelected { get; set; }
        
        [StringLength(2147483647)]
        public string TestComments { get; set; }
        
        [MaxLength(2147483647)]
        public byte[] Flags { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        public virtual Audiometer Audiometer { get; set; }
        public virtual ICollection<BroadBandResult> BroadBandResults { get; set; }
        public virtual ICollection<CrossTalkResult> CrossTalkResults { get; set; }
        public virtual ICollection<DistortionResult> DistortionResults { get; set; }
        public virtual ICollection<FreqModulationResult> FreqModulationResults { get; set; }
        public virtual ICollection<FrequencyResult> FrequencyResults { get; set; }
        public virtual ICollection<HearingLevelResult> HearingLevelResults { get; set; }
        public virtual ICollection<LinearityResult> LinearityResults { get; set; }
        public virtual ICollection<NarrowBandResult> NarrowBandResults { get; set; }
        public virtual ICollection<PulseResult> PulseResults { get; set; }
        public virtual ICollection<SpeechDistortionResult> SpeechDistortionResults { get; set; }
        public virtual ICollection<SpeechResult> SpeechResults { get; set; }
    }
}
