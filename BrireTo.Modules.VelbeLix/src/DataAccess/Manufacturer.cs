/*
 * Maps a manufacturer for Entity Framework as the shared parent of eight equipment collections.
 * Audiometer, Calibrator, Coupler and Mastoid each hold a non-nullable ManufacturerId, so those
 * rows must point at an existing manufacturer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Manufacturer
    {
        /// <summary>
        /// Seeds all eight collections with empty sets so equipment can be added to a new
        /// manufacturer without null checks. The sets compare by reference.
        /// </summary>
        public Manufacturer()
        {
            Audiometers = new HashSet<Audiometer>();
            Calibrators = new HashSet<Calibrator>();
            Couplers = new HashSet<Coupler>();
            Mastoids = new HashSet<Mastoid>();
            Meters = new HashSet<Meter>();
            Microphones = new HashSet<Microphone>();
            Preamps = new HashSet<Preamp>();
            Transducers = new HashSet<Transducer>();
        }
    
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        /// <summary>
        /// Required rejects null or empty names.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string Name { get; set; }

        /// <summary>
        /// Nullable status code; nothing here restricts its values.
        /// </summary>
        public Nullable<int> RecordStatus { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        public virtual ICollection<Audiometer> Audiometers { get; set; }
        public virtual ICollection<Calibrator> Calibrators { get; set; }
        public virtual ICollection<Coupler> Couplers { get; set; }
        public virtual ICollection<Mastoid> Mastoids { get; set; }
        public virtual ICollection<Meter> Meters { get; set; }
        public virtual ICollection<Microphone> Microphones { get; set; }
        public virtual ICollection<Preamp> Preamps { get; set; }
        public virtual ICollection<Transducer> Transducers { get; set; }
    }
}
