/*
 * Kinds of command; Operation has no value, so it takes 1 after Unknown, and the values run 0 to
 * 11 with no gaps.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum CommandType
{
    Unknown,
    Operation,
    OperationWithData = 2,
    SetProperty = 3,
    GetProperty = 4,
    GetData = 5,
    GetBinaryData = 6,
    GetDataZmodem = 7,
    GetFileNames = 8,
    BeginTransaction = 9,
    EndTransaction = 10,
    GetSystemInfo = 11
}
