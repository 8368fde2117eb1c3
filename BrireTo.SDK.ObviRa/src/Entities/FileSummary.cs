/*
 * SQLite row describing one recorded file: device identity, project, a metric type and level,
 * timing, size, path, user notes, event and overload counts and firmware, keyed by an
 * auto-incremented Id.
 */
using SQLite;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.ObviRa.Entities;

public class FileSummary : IEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Model { get; set; }
    public string SerialNumber { get; set; }
    public string Project { get; set; }
    public string Metric1Type { get; set; }
    public float Metric1Level { get; set; }
    /// <summary>
    /// StartTime and RunTime are unsigned 32-bit values, so neither can hold a negative number.
    /// </summary>
    public uint StartTime { get; set; }
    public uint RunTime { get; set; }
    public long FileSize { get; set; }
    public string FilePath { get; set; }
    public string User { get; set; }
    public string Location { get; set; }
    public string JobDescription { get; set; }
    public string Notes { get; set; }
    public int NumEvents { get; set; }
    public int NumOverloads { get; set; }
    public string FwVersion { get; set; }
    public long LastModifiedTime { get; set; }

    /// <summary>
    /// Must be stored as a string so that GroupBy queries can use this property as a parameter
    /// </summary>
    public string FileType { get; set; }

    /// <summary>
    /// Excluded from the table by Ignore; it only renders Id as text.
    /// </summary>
    [Ignore]
    public string IdStr => Id.ToString();
}
