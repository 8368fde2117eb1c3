/*
 * Maps one booth test run for Entity Framework. It ties the run to a required booth through
 * BoothId and owns a collection of ambient results. Measured third-octave levels are kept as an
 * opaque binary blob.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    public class BoothTestResult
    {
        /// <summary>
        /// Seeds AmbientResults as an empty set so results can be attached before the row is saved.
        /// </summary>
        public BoothTestResult()
        {
            AmbientResults = new HashSet<AmbientResult>();
        }
    
        /// <summary>
        /// The application assigns Ids; the database does not generate them.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        public Nullable<long> TestDate { get; set; }

        [StringLength(int.MaxValue)]
        public string TestName { get; set; }

        [StringLength(int.MaxValue)]
        public string Technician { get; set; }

        [StringLength(int.MaxValue)]
        public string Description { get; set; }

        public Nullable<int> TestStandard { get; set; }

        /// <summary>
        /// Non-nullable, so by convention the Booth navigation below is a required relationship.
        /// </summary>
        public long BoothId { get; set; }

        public long FamilyId { get; set; }
    
        public Nullable<int> LevelLimitType { get; set; }
    
        public Nullable<int> FrequencyRange { get; set; }
    
        public Nullable<int> Status { get; set; }

        /// <summary>
        /// Binary blob with no length cap. Nothing here defines its encoding.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] MeasuredThirdOctaveSPL { get; set; }

        [StringLength(int.MaxValue)]
        public string TestComments { get; set; }
    
        public long CreatedOn { get; set; }
    
        public long LastModified { get; set; }

        public virtual ICollection<AmbientResult> AmbientResults { get; set; }
        public virtual Booth Booth { get; set; }
    }
}
