/*
 * Maps a customer for Entity Framework as the named parent of locations. Location.CustomerId is
 * non-nullable, so every location needs an existing customer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Customer
    {
        /// <summary>
        /// Seeds Locations empty so locations can be added before save.
        /// </summary>
        public Customer()
        {
            Locations = new HashSet<Location>();
        }
    
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        /// <summary>
        /// Required rejects null or empty names at validation.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string Name { get; set; }

        public Nullable<int> RecordStatus { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        public virtual ICollection<Location> Locations { get; set; }
    }
}
