/*
 * Copies the first zip entry that has a file name, skipping folder entries, into dest. Returns
 * false when there is no such entry or any step throws.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Unpacks the first file of a zip archive into a stream.
    /// </summary>
    public class ZipDecompressor : IZipDecompressor
    {
        public async Task<bool> Decompress(Stream source, Stream dest)
        {
            try
            {
                // leaveOpen keeps the caller's source stream open after the archive is disposed.
                using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
                var entry = archive.Entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Name));
                if (entry == null)
                    return false;
                await using var unpacked = entry.Open();
                await unpacked.CopyToAsync(dest);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
