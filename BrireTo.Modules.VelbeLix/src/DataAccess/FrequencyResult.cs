/*
 * Maps one frequency measurement row for Entity Framework. The measured frequencies are held as a
 * blob alongside a forehead flag. The row is tied to a required test suite result, transducer and
 * receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class FrequencyResult
    {
        /// <summary>
        /// Key assigned by the caller, not the database.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long TestSuiteResultId { get; set; }
    
        public int TransducerType { get; set; }
    
        public Nullable<int> SideTested { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Frequency { get; set; }
    
        /// <summary>
        /// Three-state: true, false, or null when not set.
        /// </summary>
        public Nullable<bool> IsForehead { get; set; }
    
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Navigations paired by name with the non-nullable ids above.
        /// </summary>
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
