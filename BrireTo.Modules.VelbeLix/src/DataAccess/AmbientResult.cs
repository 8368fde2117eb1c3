using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Ambient third-octave levels of one booth test; Id is assigned by the application.
    /// </summary>
    public class AmbientResult
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        public long BoothTestResultId { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] MeasuredThirdOctaveSPL { get; set; }

        public long CreatedOn { get; set; }

        public long LastModified { get; set; }

        public virtual BoothTestResult BoothTestResult { get; set; }
    }
}
