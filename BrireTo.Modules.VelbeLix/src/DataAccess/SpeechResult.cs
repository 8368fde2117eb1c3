/*
 * Entity mapping for one speech measurement, with optional SPL and hearing level blobs and links
 * to its test suite result, transducer and receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class SpeechResult
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        public int TransducerType { get; set; }
        public Nullable<int> SideTested { get; set; }
        
        [MaxLength(2147483647)]
        public byte[] MeasuredSPL { get; set; }
        
        [MaxLength(2147483647)]
        public byte[] HearingLevel { get; set; }
        /// <summary>
        /// Unlike in NarrowBandResult, SelectedHL here is a single nullable int rather than a byte
        /// array.
        /// </summary>
        public Nullable<int> SelectedHL { get; set; }
        public Nullable<bool> IsForehead { get; set; }
        public Nullable<int> IncidenceAngle { get; set; }
        /// <summary>
        /// Both ids are non-nullable, so every speech row needs a transducer and a receiver set.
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
