/*
 * Maps a drive to a path and grants access to a file path.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IFileSystemHelper
    {
        string GetMappedDrivePath(string drive);
        void GrantAccessToFile(string path);
    }
}
