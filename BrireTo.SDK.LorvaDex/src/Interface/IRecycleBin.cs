/*
 * Deletes files or folders either to the recycle bin or permanently, with each call returning a
 * string. DeleteFile and DeleteFolder pick between the two modes by a bool.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IRecycleBin
{
    string DeleteFile(string file, bool recycleBin);
    string DeleteFolder(string path, bool recycleBin);
    string DeleteFileToRecycleBin(String file);
    string DeleteFolderToRecycleBin(string path);
    string DeleteFilePermanently(string file);
    string DeleteFolderPermanently(string path);
}
