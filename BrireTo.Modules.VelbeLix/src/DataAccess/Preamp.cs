/*
 * Entity mapping for a preamplifier's identity and calibration dates, tied to one manufacturer and
 * one model; Model.Preamps is the inverse side.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Preamp
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long ManufacturerId { get; set; }
        public long ModelId { get; set; }
        
        [StringLength(2147483647)]
        public string Description { get; set; }
        
        /// <summary>
        /// Required rejects a null or empty SerialNumber on validation, while Description may be
        /// null.
        /// </summary>
        [Required]
        [StringLength(2147483647)]
        public string SerialNumber { get; set; }
        /// <summary>
        /// Both calibration dates are nullable longs, so either may be absent.
        /// </summary>
        public Nullable<long> CalDueDate { get; set; }
        public Nullable<long> CalReminderDate { get; set; }
        public Nullable<int> RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        public virtual Manufacturer Manufacturer { get; set; }
        public virtual Model Model { get; set; }
    }
}
