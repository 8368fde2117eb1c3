/*
 * Maps a coupler record for Entity Framework. It must belong to a manufacturer and a model and may
 * hold one microphone. It is also the principal side of the mastoid, cross-reference and
 * receiver-set collections. The constructor seeds those three sets so related rows can be added
 * before the coupler is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Coupler
    {
        public Coupler()
        {
            MastoidCouplerResponseXrefs = new HashSet<MastoidCouplerResponseXref>();
            Mastoids = new HashSet<Mastoid>();
            ReceiverSets = new HashSet<ReceiverSet>();
        }
    
        /// <summary>
        /// Key assigned by the application, not the database.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
    
        public long ManufacturerId { get; set; }
    
        public long ModelId { get; set; }
    
        [StringLength(int.MaxValue)]
        public string Description { get; set; }

        /// <summary>
        /// Unlike Audiometer, Calibrator and Mastoid, this SerialNumber is not Required, so null is
        /// accepted.
        /// </summary>
        [StringLength(int.MaxValue)]
        public string SerialNumber { get; set; }

        public Nullable<long> CalDueDate { get; set; }

        public Nullable<long> CalReminderDate { get; set; }
    
        /// <summary>
        /// CouplerType is non-nullable and saves 0 when unset, while LegacyCouplerType may be null.
        /// </summary>
        public int CouplerType { get; set; }
    
        public Nullable<int> LegacyCouplerType { get; set; }
    
        /// <summary>
        /// Nullable, so the Microphone navigation is optional.
        /// </summary>
        public Nullable<long> MicrophoneId { get; set; }
    
        public Nullable<int> RecordStatus { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        public virtual Microphone Microphone { get; set; }
        public virtual Model Model { get; set; }
        public virtual Manufacturer Manufacturer { get; set; }
        public virtual ICollection<MastoidCouplerResponseXref> MastoidCouplerResponseXrefs { get; set; }
        /// <summary>
        /// Mastoid carries a nullable CouplerId and a Coupler navigation, which this collection can
        /// pair with.
        /// </summary>
        public virtual ICollection<Mastoid> Mastoids { get; set; }
        public virtual ICollection<ReceiverSet> ReceiverSets { get; set; }
    }
}
