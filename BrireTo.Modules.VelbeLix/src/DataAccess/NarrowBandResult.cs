/*
 * Entity mapping for one narrow band measurement: transducer type, side and optional SPL and
 * hearing level blobs, linked to its test suite result, transducer and receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class NarrowBandResult
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        public int TransducerType { get; set; }
        public Nullable<int> SideTested { get; set; }
        
        /// <summary>
        /// Without Required these byte arrays may be null; MaxLength of int.MaxValue puts no
        /// practical size limit on them.
        /// </summary>
        [MaxLength(2147483647)]
        public byte[] MeasuredSPL { get; set; }
        
        [MaxLength(2147483647)]
        public byte[] HearingLevel { get; set; }
        
        [MaxLength(2147483647)]
        public byte[] SelectedHL { get; set; }
        public Nullable<bool> IsForehead { get; set; }
        public Nullable<int> IncidenceAngle { get; set; }
        /// <summary>
        /// TransducerId and ReceiverSetId are non-nullable, so every row must reference both.
        /// </summary>
        public long TransducerId { get; set; }
        public long ReceiverSetId { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
