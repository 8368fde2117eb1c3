using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.TelvoTec.Interface;

/// <summary>
/// General specification to merge given data file types.
/// </summary>
public interface IFileMerge
{
    /// <summary>
    /// Verify if record1 can be merged with record2.
    /// </summary>
    /// <param name="record1">Master record.  Decides criteria for merging.</param>
    /// <param name="record2">Other record.  Used to compare to criteria of master.</param>
    /// <returns>Merge result.</returns>
    (bool Verified, string? Reason) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2);
    /// <summary>
    /// Merge files given to output file.
    /// </summary>
    /// <param name="in1">File path to file 1.</param>
    /// <param name="in2">File path to file 2.</param>
    /// <param name="outFile">File path to output file.</param>
    /// <returns>Parsed files.</returns>
    Task<JObject> MergeFiles(string in1, string in2, string outFile);
}
