/*
 * An enum with a single member, Legacy, whose implicit value is 0.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum XlxsOutputStyle
	{
		Legacy,
	}
}
