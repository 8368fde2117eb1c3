using Foundation;

namespace DrariTec.Maui.Platforms.iOS
{
    /// <summary>
    /// Copies bundled files into the temp folder, keeping their relative paths.
    /// </summary>
    internal class AssetAccess
    {
        /// <summary>
        /// Any exception is written to the console and swallowed, so callers never see a failure.
        /// </summary>
        public static void CopyFileOrDir(string path)
        {
            try
            {
                var bundle = NSBundle.MainBundle;
                // The path is taken relative to the bundle; unless it names a folder it is treated
                // as a single file.
                string sourceDirName = Path.Combine(bundle.BundlePath, path);

                if (!Directory.Exists(sourceDirName))
                {
                    // copy file
                    CopyFile(path);
                }
                else
                {
                    // copy dir
                    string destDirName = Path.Combine(Path.GetTempPath(), path);
                    // The destination folder is created before the recursion so the copied entries
                    // have somewhere to land.
                    Directory.CreateDirectory(destDirName);

                    string[] fileSystemEntries = Directory.GetFileSystemEntries(sourceDirName);
                    foreach (string fileSystemEntry in fileSystemEntries)
                    {
                        string fileName = Path.GetFileName(fileSystemEntry);
                        // Each entry is copied again under path plus its file name, and the
                        // recursion ends once a name is not a folder.
                        CopyFileOrDir(Path.Combine(path, fileName));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message + "<br>" + ex.StackTrace);
            }
        }

        /// <summary>
        /// If the source does not exist, nothing is copied and no error is raised.
        /// </summary>
        private static void CopyFile(string filename)
        {
            var bundle = NSBundle.MainBundle;
            try
            {
                string sourceFileName = Path.Combine(bundle.BundlePath, filename);
                string destFileName = Path.Combine(Path.GetTempPath(), filename);
                if (File.Exists(sourceFileName))
                {
                    string directoryName = Path.GetDirectoryName(destFileName);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    // Overwrite is on, so repeated calls replace earlier copies.
                    File.Copy(sourceFileName, destFileName, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message + "<br>" + ex.StackTrace);
            }
        }
    }
}
