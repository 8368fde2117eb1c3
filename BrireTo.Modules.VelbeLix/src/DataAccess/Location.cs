/*
 * Maps a customer site for Entity Framework, with free-text address and contact columns. It
 * belongs to a required customer through CustomerId and is the principal side of the audiometer
 * and booth collections. Audiometer.LocationId is nullable, so an audiometer can exist without a
 * site.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Location
    {
        /// <summary>
        /// Seeds both collections empty so audiometers and booths can be attached before save.
        /// </summary>
        public Location()
        {
            Audiometers = new HashSet<Audiometer>();
            Booths = new HashSet<Booth>();
        }
    
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        /// <summary>
        /// Required rejects null or empty names; the other text columns accept null.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string Name { get; set; }

        [StringLength(int.MaxValue)]
        public string Address1 { get; set; }

        [StringLength(int.MaxValue)]
        public string Address2 { get; set; }

        [StringLength(int.MaxValue)]
        public string City { get; set; }

        [StringLength(int.MaxValue)]
        public string State { get; set; }

        [StringLength(int.MaxValue)]
        public string PostalCode { get; set; }

        [StringLength(int.MaxValue)]
        public string ContactName { get; set; }

        /// <summary>
        /// No format check is applied here to the email or phone text.
        /// </summary>
        [StringLength(int.MaxValue)]
        public string ContactEmail { get; set; }

        [StringLength(int.MaxValue)]
        public string ContactPhone { get; set; }
    
        /// <summary>
        /// Non-nullable, so the Customer relationship below is required.
        /// </summary>
        public long CustomerId { get; set; }
    
        public Nullable<int> RecordStatus { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        public virtual ICollection<Audiometer> Audiometers { get; set; }
        public virtual ICollection<Booth> Booths { get; set; }
        public virtual Customer Customer { get; set; }
    }
}
