/*
 * Maps a table of response-correction blobs with one row per mastoid and coupler pair, linked to
 * both entities.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    [Table("MastoidCouplerResponseXref")]
    public class MastoidCouplerResponseXref
    {
        /// <summary>
        /// Column Order makes MastoidId the first part of the composite key, so Find takes
        /// (mastoidId, couplerId) in that order; DatabaseGeneratedOption.None means the application
        /// supplies both ids.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long MastoidId { get; set; }
        
        [Key]
        [Column(Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long CouplerId { get; set; }
        
        [Required]
        [MaxLength(2147483647)]
        public byte[] ResponseCorrection { get; set; }
        
        [StringLength(2147483647)]
        public string Description { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    
        public virtual Coupler Coupler { get; set; }
        public virtual Mastoid Mastoid { get; set; }
    }
}
