/*
 * Result codes: Success 0, Error 1, NoData 2, VersionMismatch 3.
 */
namespace BrireTo.SDK.LorvaDex.Core;

public enum AudCalErrorCode
{
    Success = 0,
    Error = 1,
    NoData = 2,
    VersionMismatch = 3
};
