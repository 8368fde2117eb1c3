/*
 * Entity mapping for an equipment model's name and type, holding the inverse collections for every
 * kind of equipment that refers to a model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Model
    {
        /// <summary>
        /// All eight collections start empty, so a new model can gather equipment before it is
        /// saved.
        /// </summary>
        public Model()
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
        
        [Required]
        [StringLength(2147483647)]
        public string Name { get; set; }
        /// <summary>
        /// Unlike RecordStatus, EquipmentType is not nullable, so every row stores a value.
        /// </summary>
        public int EquipmentType { get; set; }
        public Nullable<int> RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        public virtual ICollection<Audiometer> Audiometers { get; set; }
        public virtual ICollection<Calibrator> Calibrators { get; set; }
        public virtual ICollection<Coupler> Couplers { get; set; }
        public virtual ICollection<Mastoid> Mastoids { get; set; }
        public virtual ICollection<Meter> Meters { get; set; }
        /// <summary>
        /// Microphone and Preamp carry a non-nullable ModelId, so each of them lands in exactly one
        /// model's collection.
        /// </summary>
        public virtual ICollection<Microphone> Microphones { get; set; }
        public virtual ICollection<Preamp> Preamps { get; set; }
        public virtual ICollection<Transducer> Transducers { get; set; }
    }
}
