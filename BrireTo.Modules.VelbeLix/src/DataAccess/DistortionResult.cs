/*
 * Maps one distortion measurement for Entity Framework. Fundamental frequency and level, harmonics
 * two to five, total harmonic distortion and subharmonics are each stored as an uncapped binary
 * blob. The row requires a test suite result, a transducer and a receiver set through non-nullable
 * ids.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class DistortionResult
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
        /// Each array is opaque at this layer, and nothing here checks that the fundamental and
        /// harmonic blobs hold matching counts.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] FundamentalFreq { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] FundamentalLevel { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Harmonic2 { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Harmonic3 { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Harmonic4 { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Harmonic5 { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] TotalHarmonicDistortion { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Subharmonics { get; set; }
    
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Virtual navigations matched by name to the three ids above.
        /// </summary>
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
