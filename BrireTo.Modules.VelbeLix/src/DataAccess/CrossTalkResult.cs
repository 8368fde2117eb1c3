/*
 * Maps one cross-talk measurement for Entity Framework at a single frequency. Tone-on and tone-off
 * data are kept as separate blobs. The row requires a test suite result, a transducer and a
 * receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class CrossTalkResult
    {
        /// <summary>
        /// Caller-assigned key, not generated by the database.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long TestSuiteResultId { get; set; }
    
        public int TransducerType { get; set; }

        /// <summary>
        /// A single nullable real value for the whole row.
        /// </summary>
        [Column(TypeName="real")]
        public Nullable<float> Frequency { get; set; }

        /// <summary>
        /// Raw binary with no length cap, stored alongside ToneOff in the same row.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] ToneOn { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] ToneOff { get; set; }
    
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
