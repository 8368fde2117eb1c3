/*
 * Maps one broadband measurement row for Entity Framework. It links a test suite result, a
 * transducer and a receiver set through three non-nullable ids, which makes each relationship
 * required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class BroadBandResult
    {
        /// <summary>
        /// Key assigned by the application; the database will not generate it.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long TestSuiteResultId { get; set; }
    
        public int TransducerType { get; set; }
    
        /// <summary>
        /// Nullable coded integer; no set of values is enforced at this layer.
        /// </summary>
        public Nullable<int> SideTested { get; set; }

        /// <summary>
        /// Both arrays are stored as raw binary with no length cap.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] SplAt1000Hz { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] HearingLevel { get; set; }
    
        public Nullable<int> SelectedHL { get; set; }
    
        public Nullable<int> DataType { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] FftData { get; set; }
    
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Virtual navigations let Entity Framework load these from TestSuiteResultId, TransducerId
        /// and ReceiverSetId, matched by name.
        /// </summary>
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
