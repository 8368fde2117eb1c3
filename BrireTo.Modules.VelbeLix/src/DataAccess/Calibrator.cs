/*
 * Maps a calibrator record for Entity Framework, with required links to a model and a
 * manufacturer, plus a calibration frequency and level.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Calibrator
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long ManufacturerId { get; set; }
    
        public long ModelId { get; set; }
    
        [StringLength(int.MaxValue)]
        public string Description { get; set; }

        /// <summary>
        /// Required, so null or empty serial numbers fail validation before save.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string SerialNumber { get; set; }

        public Nullable<long> CalDueDate { get; set; }

        public Nullable<long> CalReminderDate { get; set; }

        /// <summary>
        /// Non-nullable real columns, so an unset calibrator saves 0 for both frequency and level.
        /// </summary>
        [Column(TypeName="real")]
        public float CalFrequency { get; set; }

        [Column(TypeName="real")]
        public float CalLevel { get; set; }

        public Nullable<int> RecordStatus { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// These pair by name with ModelId and ManufacturerId.
        /// </summary>
        public virtual Model Model { get; set; }
        public virtual Manufacturer Manufacturer { get; set; }
    }
}
