/*
 * Entity mapping for a microphone: its identity, calibration dates, sensitivity and two required
 * correction blobs, plus its manufacturer and model and the couplers, mastoids and receiver sets
 * that point to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Microphone
    {
        /// <summary>
        /// Each collection starts empty, so a new microphone can take related rows before it is
        /// saved and without null checks.
        /// </summary>
        public Microphone()
        {
            Couplers = new HashSet<Coupler>();
            Mastoids = new HashSet<Mastoid>();
            ReceiverSets = new HashSet<ReceiverSet>();
        }
    
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long ManufacturerId { get; set; }
        public long ModelId { get; set; }
        
        [StringLength(2147483647)]
        public string Description { get; set; }
        
        /// <summary>
        /// Required makes validation reject a save while SerialNumber is null or empty, or while
        /// either correction array is null.
        /// </summary>
        [Required]
        [StringLength(2147483647)]
        public string SerialNumber { get; set; }
        public Nullable<long> CalDueDate { get; set; }
        public Nullable<long> CalReminderDate { get; set; }
        
        /// <summary>
        /// Stored in a single-precision real column to match float.
        /// </summary>
        [Column(TypeName = "real")]
        public float Sensitivity { get; set; }
        
        [Required]
        [MaxLength(2147483647)]
        public byte[] ResponseCorrection { get; set; }
        
        [Required]
        [MaxLength(2147483647)]
        public byte[] GridCorrection { get; set; }
        public Nullable<int> RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        /// <summary>
        /// Virtual navigation properties let Entity Framework lazy-load them through proxies.
        /// </summary>
        public virtual ICollection<Coupler> Couplers { get; set; }
        public virtual Manufacturer Manufacturer { get; set; }
        public virtual ICollection<Mastoid> Mastoids { get; set; }
        public virtual Model Model { get; set; }
        public virtual ICollection<ReceiverSet> ReceiverSets { get; set; }
    }
}
