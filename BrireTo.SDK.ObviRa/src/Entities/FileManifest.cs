/*
 * SQLite entity with only an auto-incremented integer key, exposed as text through the unstored
 * IdStr.
 */
using SQLite;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.ObviRa.Entities;

public class FileManifest : IEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Ignore]
    public string IdStr => Id.ToString();
}
