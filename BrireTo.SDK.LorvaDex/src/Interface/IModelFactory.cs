/*
 * Builds an IMeterModel asynchronously for a given ILDConnection.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
	public interface IModelFactory
    {
        Task<IMeterModel> GetMeterModelAsync(ILDConnection conn);
    }
}
