/*
 * Maps the SchemaInfo table, whose rows record a schema version number and an optional status.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Table pins the name instead of leaving it to naming conventions.
    /// </summary>
    [Table("SchemaInfo")]
    public class SchemaInfo
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public int SchemaVersion { get; set; }
        public Nullable<int> SchemaStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
