/*
 * SQLite entity linking a schedule to a user; IdStr formats both as an unstored pair.
 */
using SQLite;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.ObviRa.Entities;

public class Alerts : IEntity
{
    public string ScheduleId { get; set; }
    public string UserId { get; set; }

    [Ignore]
    public string IdStr => $"({ScheduleId}, {UserId})";
}
