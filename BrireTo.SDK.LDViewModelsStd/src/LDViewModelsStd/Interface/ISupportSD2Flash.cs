/*
 * Declares one async bool check that takes an update file path.
 */
namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ISupportSD2Flash
{
    Task<bool> ValidateVersionVersesFlashTypeAsync(string filePath);
}
