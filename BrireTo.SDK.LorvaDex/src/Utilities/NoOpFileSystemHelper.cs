/*
 * Pass-through file-system helper: drive paths come back unchanged, and granting access does
 * nothing.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class NoOpFileSystemHelper : IFileSystemHelper
{
    public string GetMappedDrivePath(string drive)
    {
        return drive;
    }
    
    public void GrantAccessToFile(string? path)
    {}
}
