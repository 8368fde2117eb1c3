/*
 * Records which piece of equipment, identified by id, type and subtype, took part in a test
 * result. It is a link row with no navigation properties.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class EquipmentUsedInTest
    {
        /// <summary>
        /// The four Key columns form one composite key. Column Order fixes their sequence, which
        /// Entity Framework needs when more than one Key is declared. The same equipment can appear
        /// twice in one test only with a different type or subtype.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long TestResultId { get; set; }

        [Key]
        [Column(Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long EquipmentId { get; set; }

        [Key]
        [Column(Order = 2)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int EquipmentType { get; set; }

        [Key]
        [Column(Order = 3)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int EquipmentSubType { get; set; }
    
        /// <summary>
        /// Only non-key data. Both timestamps save as 0 if unset.
        /// </summary>
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }
    }
}
