/*
 * Contract for zipped firmware: extract the archive's files to a folder, then choose one from that
 * list given the current version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.ObviRa.Interface
{
    public interface IZippedFirmwareFile
    {
        Task<IList<String>> ExtractFirmwareUpdateFiles(string filePath, string extractPath);
        Task<string> GetUpdateFileAsync(IList<string> files, string currentVersion);
    }
}
