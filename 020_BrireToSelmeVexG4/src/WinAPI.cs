using System;
using System.IO;

namespace BrireTo.SelmeVex.G4
{
    /// <summary>
    /// The operating-system calls G4 makes on files and windows.
    /// </summary>
    public static partial class WinAPI
    {
        public enum SymbolicLinkFlag
        {
            File = 0,
            Directory = 1,
        }

        /// <summary>
        /// Makes link a symbolic link to target; false when the link cannot be made (it exists, or
        /// the user may not make links).
        /// </summary>
        public static bool CreateSymbolicLink(string link, string target, SymbolicLinkFlag flag)
        {
            try
            {
                if (flag == SymbolicLinkFlag.Directory)
                    Directory.CreateSymbolicLink(link, target);
                else
                    File.CreateSymbolicLink(link, target);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The path a link finally leads to; a path that is no link is returned as it is.
        /// </summary>
        public static string GetFinalPathName(string path)
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            return info.ResolveLinkTarget(true)?.FullName ?? path;
        }
    }
}
