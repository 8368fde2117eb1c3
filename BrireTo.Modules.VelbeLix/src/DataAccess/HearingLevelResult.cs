/*
 * Maps one hearing-level measurement for Entity Framework. Measured SPL, hearing level and
 * selected level are stored as separate blobs, with a forehead flag. The row has required links to
 * a test suite result, a transducer and a receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class HearingLevelResult
    {
        /// <summary>
        /// Key assigned by the application.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long TestSuiteResultId { get; set; }
    
        public int TransducerType { get; set; }
    
        public Nullable<int> SideTested { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] MeasuredSPL { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] HearingLevel { get; set; }

        /// <summary>
        /// SelectedHL is a blob here, whereas BroadBandResult stores a nullable int under the same
        /// name.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] SelectedHL { get; set; }
    
        /// <summary>
        /// Null is allowed and is distinct from false.
        /// </summary>
        public Nullable<bool> IsForehead { get; set; }
    
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Navigations that Entity Framework can load from the ids above.
        /// </summary>
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
