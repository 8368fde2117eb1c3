/*
 * A collection view model that can move a directory tree and reports success as a bool.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IProjectViewModel : ICollectionViewModel
{
    Task<bool> MoveDirectoryTree(string oldPath, string newPath);
}
