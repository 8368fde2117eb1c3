/*
 * Extracts a zip archive's files into a directory and returns the paths written. The directory is
 * either one the caller gives or a temp subfolder named from the current time. Extraction runs on
 * a thread-pool task, and entries that are directories or whose resolved path falls outside the
 * target root are skipped. Any exception stops extraction and is turned into a string that is not
 * kept, and the list of files written so far is returned.
 */
using System.IO.Compression;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities;

public static class ZipUtil
{
    public static async Task<IList<string>> ExpandZipAsync(string filePath)
    {
        // The folder name uses the 12-hour clock to the second, so calls in the same second share
        // a folder and existing files in it are overwritten.
        string extractPath = Path.Combine(Path.GetTempPath(), $"T{DateTime.Now:hhmmss}\\");
        return await ExpandZippedFileAsync(filePath, extractPath).ConfigureAwait(false);
    }

    public static async Task<IList<string>> ExpandZipAsync(string filePath, string extractPath)
    {
        return await ExpandZippedFileAsync(filePath, extractPath).ConfigureAwait(false);
    }

    private static async Task<IList<string>> ExpandZippedFileAsync(string filePath, string extractPath)
    {
        IList<string> result = new List<string>();

        try
        {
            Directory.CreateDirectory(extractPath);

            await Task.Run(() =>
            {
                try
                {
                    string rootPath = Path.GetFullPath(extractPath);
                    // The trailing separator stops a sibling folder such as out2 from passing the
                    // prefix test for a root named out.
                    if (!Path.EndsInDirectorySeparator(rootPath))
                        rootPath += Path.DirectorySeparatorChar;
                    using ZipArchive archive = ZipFile.OpenRead(filePath);
                    foreach(ZipArchiveEntry entry in archive.Entries)
                    {
                        string finalPath = Path.Combine(extractPath, entry.FullName);
                        // An entry with an empty Name is a directory entry.
                        if (string.IsNullOrEmpty(entry.Name) || !Path.GetFullPath(finalPath).StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                            continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(finalPath))!);
                        entry.ExtractToFile(finalPath, true);
                        result.Add(finalPath);
                    }
                }
                catch(Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            });
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return result;
    }
}
