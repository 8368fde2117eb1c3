/*
 * Maps one frequency-modulation measurement for Entity Framework. Frequency, modulation rate,
 * minimum and maximum frequency and two flag arrays are stored as uncapped blobs. The row is tied
 * to a required test suite result, transducer and receiver set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class FreqModulationResult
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
        public byte[] Frequency { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] ModulationRate { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] MinFrequency { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] MaxFrequency { get; set; }

        /// <summary>
        /// Flag0 and Flag1 are raw byte arrays, and nothing here gives their contents meaning.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] Flag0 { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Flag1 { get; set; }
    
        /// <summary>
        /// Nullable coded value, also present on the other result types.
        /// </summary>
        public Nullable<int> IncidenceAngle { get; set; }
    
        public long TransducerId { get; set; }
    
        public long ReceiverSetId { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Virtual, so Entity Framework can load these from the matching ids.
        /// </summary>
        public virtual ReceiverSet ReceiverSet { get; set; }
        public virtual Transducer Transducer { get; set; }
        public virtual TestSuiteResult TestSuiteResult { get; set; }
    }
}
