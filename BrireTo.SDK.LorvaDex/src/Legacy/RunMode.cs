/*
 * Run mode choices, numbered from Manual (0) through Daily (5).
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum RunMode
{
	Manual,
	Timed,
	Stable,
	Continuous,
	SingleBlock,
	Daily
}
