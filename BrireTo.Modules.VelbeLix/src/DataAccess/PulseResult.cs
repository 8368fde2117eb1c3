/*
 * Entity mapping for one pulse measurement, holding rise, fall, on, off and plateau times plus
 * overshoot and level as optional single-precision values, along with a set number, two flags and
 * links to its test suite result, transducer and receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class PulseResult
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        public int TransducerType { get; set; }
        
        /// <summary>
        /// Each timing and level value is a nullable float in a real column, so any value left
        /// unset is saved as NULL independently of the others.
        /// </summary>
        [Column(TypeName = "real")]
        public Nullable<float> RiseTime { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> FallTime { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> OnTime { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> OffTime { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> PlateauTime { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> Overshoot { get; set; }
        
        [Column(TypeName = "real")]
        public Nullable<float> PulseLevel { get; set; }
        public Nullable<int> SetNumber { get; set; }
        public Nullable<int> Flag0 { get; set; }
        public Nullable<int> Flag1 { get; set; }
        public Nullable<int> IncidenceAngle { get; set; }
        /// <summary>
        /// Non-nullable ids make the transducer and receiver set required for every pulse row.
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
