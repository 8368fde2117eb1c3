/*
 * Maps a mastoid record for Entity Framework with a required manufacturer and model, an optional
 * coupler and microphone, and a sensitivity reading. It also holds collections of cross-reference
 * and receiver-set rows. The constructor seeds both collections so children can be added before
 * the mastoid is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Mastoid
    {
        public Mastoid()
        {
            MastoidCouplerResponseXrefs = new HashSet<MastoidCouplerResponseXref>();
            ReceiverSets = new HashSet<ReceiverSet>();
        }
    
        /// <summary>
        /// The application assigns Id; the database generates nothing.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long ManufacturerId { get; set; }
    
        public long ModelId { get; set; }
    
        [StringLength(int.MaxValue)]
        public string Description { get; set; }

        /// <summary>
        /// Required rejects null or empty serials at validation.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string SerialNumber { get; set; }

        public Nullable<long> CalDueDate { get; set; }

        public Nullable<long> CalReminderDate { get; set; }

        /// <summary>
        /// Nullable single-precision real; an unset value stays null rather than 0.
        /// </summary>
        [Column(TypeName="real")]
        public Nullable<float> Sensitivity { get; set; }

        /// <summary>
        /// Both ids are nullable, so the Coupler and Microphone navigations are optional and null
        /// when unset.
        /// </summary>
        public Nullable<long> CouplerId { get; set; }
    
        public Nullable<long> MicrophoneId { get; set; }
    
        public Nullable<int> RecordStatus { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        /// <summary>
        /// Coupler also lists Mastoids, which can act as the inverse of this navigation.
        /// </summary>
        public virtual Coupler Coupler { get; set; }
        public virtual Manufacturer Manufacturer { get; set; }
        public virtual ICollection<MastoidCouplerResponseXref> MastoidCouplerResponseXrefs { get; set; }
        public virtual Microphone Microphone { get; set; }
        public virtual Model Model { get; set; }
        public virtual ICollection<ReceiverSet> ReceiverSets { get; set; }
    }
}
