/*
 * Deletes files and folders permanently whatever the recycle-bin argument or method name; each
 * method returns an empty string. Errors are not caught, so exceptions from File.Delete or
 * DirectoryInfo.Delete reach the caller instead of being returned as text.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System.IO;

namespace DrariTec.Utilities
{
    public class RecycleBinMobile : IRecycleBin
    {
        public string DeleteFile(string file, bool recycleBin)
        {
            // File.Delete does not treat a missing file as an error, so this still returns an
            // empty string.
            File.Delete(file);
            return "";
        }

        public string DeleteFilePermanently(string file)
        {
            File.Delete(file);
            return "";
        }

        public string DeleteFileToRecycleBin(string file)
        {
            File.Delete(file);
            return "";
        }

        public string DeleteFolder(string path, bool recycleBin)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            // Deletes recursively with all contents; a missing directory throws
            // DirectoryNotFoundException.
            info.Delete(true);
            return "";
        }

        public string DeleteFolderPermanently(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            info.Delete(true);
            return "";
        }

        public string DeleteFolderToRecycleBin(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            info.Delete(true);
            return "";
        }
    }
}
