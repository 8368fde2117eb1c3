/*
 * SQLite entity for a user record with a string Id, several text fields, an integer Alert field
 * and integer created and modified stamps; IdStr returns Id unchanged.
 */
using SQLite;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.ObviRa.Entities;

public class Users : IEntity
{
    public string Id { get; set; }
    public string User { get; set; }
    public string Pass { get; set; }
    public string Info { get; set; }
    public string Name { get; set; }
    public string Text { get; set; }
    public string Perm { get; set; }
    public int Alert { get; set; }
    public int Created { get; set; }
    public int Modified { get; set; }

    [Ignore]
    public string IdStr => Id;
}
