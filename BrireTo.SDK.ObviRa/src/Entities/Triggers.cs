/*
 * SQLite entity for a named trigger with three tag/level pairs, two further tags and integer
 * created and modified stamps, keyed by a string Id that IdStr returns as is.
 */
using SQLite;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.ObviRa.Entities;

public class Triggers : IEntity
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int Event1Tag { get; set; }
    public double Event1Level { get; set; }
    public int Event2Tag { get; set; }
    public double Event2Level { get; set; }
    public int Event3Tag { get; set; }
    public double Event3Level { get; set; }
    public int EventOba1Tag { get; set; }
    public int EventOba2Tag { get; set; }
    public int Created { get; set; }
    public int Modified { get; set; }

    [Ignore]
    public string IdStr => Id;
}
