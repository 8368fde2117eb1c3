/*
 * Maps one linearity measurement for Entity Framework. A frequency, noise floor and accumulated
 * error are stored as reals, and measured SPL and hearing level as blobs. Maximum-level and step
 * settings are kept too. The row is tied to a required test suite result, transducer and receiver
 * set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class LinearityResult
    {
        /// <summary>
        /// Application-assigned key.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long TestSuiteResultId { get; set; }
    
        public int TransducerType { get; set; }
    
        public Nullable<int> SideTested { get; set; }

        /// <summary>
        /// Nullable single-precision values stored as SQL real.
        /// </summary>
        [Column(TypeName="real")]
        public Nullable<float> Frequency { get; set; }

        [Column(TypeName="real")]
        public Nullable<float> NoiseFloor { get; set; }

        [Column(TypeName="real")]
        public Nullable<float> AccumulatedError { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] MeasuredSPL { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] HearingLevel { get; set; }
    
        /// <summary>
        /// Column names follow property names by convention, so this column keeps the lower-case
        /// dBMaxLevel spelling.
        /// </summary>
        public Nullable<int> dBMaxLevel { get; set; }
    
        public Nullable<int> dBStep { get; set; }
    
        public Nullable<int> TestType { get; set; }
    
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Navigations matched by name to the three non-nullable ids.
        /// </summary>
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
