/*
 * Classifies a property set as measurement, system, user or unknown.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
	public enum PropSetType
	{
		Unknown,
		Measurement,
		System,
		User,
	}
}
