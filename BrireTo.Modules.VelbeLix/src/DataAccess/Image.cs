/*
 * Stores an image as a binary blob under an application-assigned id, with a required token and a
 * numeric image type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class Image
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        /// <summary>
        /// Required rejects null or empty tokens.
        /// </summary>
        [Required]
        [StringLength(int.MaxValue)]
        public string Token { get; set; }
    
        public long ImageType { get; set; }

        /// <summary>
        /// Required on a byte array rejects only null; an empty array passes.
        /// </summary>
        [Required]
        [MaxLength(int.MaxValue)]
        public byte[] ImageData { get; set; }

        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }
    }
}
