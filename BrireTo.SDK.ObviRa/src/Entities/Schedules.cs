/*
 * SQLite entity for a schedule record keyed by a string Id; its type, timing, value and audit
 * fields are all plain integers, and IdStr returns Id unchanged.
 */
using SQLite;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.ObviRa.Entities;

public class Schedules : IEntity
{
    public string Id { get; set; }
    public int Type { get; set; }
    public int StartTime { get; set; }
    public int StopTime { get; set; }
    public int DoWDate { get; set; }
    public int Value { get; set; }
    public int Created { get; set; }
    public int Modified { get; set; }

    [Ignore]
    public string IdStr => Id;
}
