/*
 * Maps an audiometer row for Entity Framework. Scalar columns hold identity, calibration timing,
 * signal settings and raw binary blobs. Foreign-key ids pair with virtual navigation properties to
 * a location, a model, a manufacturer and up to five transducers. The constructor seeds the
 * test-suite collection so a new instance can take children before it is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Audiometer
    {
        /// <summary>
        /// Starts TestSuiteResults as an empty HashSet so callers can Add without a null check. No
        /// Equals override appears here, so the set compares by reference and two instances with
        /// the same Id both stay.
        /// </summary>
        public Audiometer()
        {
            TestSuiteResults = new HashSet<TestSuiteResult>();
        }
    
        /// <summary>
        /// The database does not generate this key, so the caller must assign a unique Id before
        /// insert. An unset Id stays 0, and a second unset row collides with the first.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public Nullable<long> FamilyId { get; set; }
    
        public long ManufacturerId { get; set; }
    
        public long ModelId { get; set; }
    
        [StringLength(int.MaxValue)]
        public string Description { get; set; }

        /// <summary>
        /// Required rejects null and empty strings during Entity Framework validation and makes the
        /// column non-nullable. int.MaxValue leaves the length uncapped.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string SerialNumber { get; set; }

        public Nullable<long> CalDueDate { get; set; }

        public Nullable<long> CalReminderDate { get; set; }

        public Nullable<int> AudiometerType { get; set; }

        [StringLength(int.MaxValue)]
        public string InventoryNumber { get; set; }

        /// <summary>
        /// Both modulation values are stored in SQL real columns, which match the single-precision
        /// float.
        /// </summary>
        [Column(TypeName="real")]
        public Nullable<float> FmModulationRate { get; set; }

        [Column(TypeName="real")]
        public Nullable<float> FmDeviation { get; set; }

        public Nullable<int> NumberOfChannels { get; set; }

        /// <summary>
        /// Raw binary with no length cap. Nothing at this layer defines its layout.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] Options { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Frequencies { get; set; }

        public Nullable<long> LocationId { get; set; }
    
        public Nullable<long> SupraEarphoneId { get; set; }
    
        public Nullable<long> InsertEarphoneId { get; set; }
    
        public Nullable<long> CircumEarphoneId { get; set; }
    
        public Nullable<long> VibratorId { get; set; }
    
        public Nullable<long> SpeakerId { get; set; }
    
        public Nullable<int> RecordStatus { get; set; }
    
        /// <summary>
        /// Non-nullable long, so a row saved without setting it stores 0.
        /// </summary>
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Five navigations point at Transducer. Each ForeignKey attribute pins one of them to its
        /// own id column, and all five are optional because those ids are nullable.
        /// </summary>
        [ForeignKey("SupraEarphoneId")]
        public virtual Transducer SupraEarphone { get; set; }
        [ForeignKey("InsertEarphoneId")]
        public virtual Transducer InsertEarphone { get; set; }
        [ForeignKey("CircumEarphoneId")]
        public virtual Transducer CircumEarphone { get; set; }
        [ForeignKey("VibratorId")]
        public virtual Transducer Vibrator { get; set; }
        [ForeignKey("SpeakerId")]
        public virtual Transducer Speaker { get; set; }
        /// <summary>
        /// Location, Model and Manufacturer pair with LocationId, ModelId and ManufacturerId by
        /// name. ModelId and ManufacturerId are non-nullable, so those two relationships are
        /// required, while Location is optional.
        /// </summary>
        public virtual Location Location { get; set; }
        public virtual Model Model { get; set; }
        public virtual Manufacturer Manufacturer { get; set; }
        public virtual ICollection<TestSuiteResult> TestSuiteResults { get; set; }
    }
}
