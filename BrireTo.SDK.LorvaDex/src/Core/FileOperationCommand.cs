/*
 * File operation codes with explicit numbers 0 to 15 and Unknown at -1, so reordering members
 * keeps their values.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum FileOperationCommand
    {
        Unknown = -1,
        Rename = 0,
        Copy = 1,
        Move = 2,
        Delete = 3,
        CopyAll = 4,
        MoveAll = 5,
        DeleteAll = 6,
        ViewFile = 7,
        LoadSettings = 8,
        CloseFile = 9,
        CreateAverage = 10,
        ContinueAverage = 11,
        DeleteList = 12,
        GetDisposition = 13,
        SendFileToCloud = 14,
        SendAllFilesToCloud = 15,
    }
}
