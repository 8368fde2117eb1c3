/*
 * Declares one cancellable async update that takes a file path and an UpdateFileType.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IKeyGenOptionUpdate
{
    Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token = default);
}
