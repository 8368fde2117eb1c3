/*
 * Three tab views numbered 0 to 2: Collection, Project and Meter.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Core
{
	public enum TabViewType
	{
        Collection = 0,
        Project = 1,
        Meter = 2,
    }
}
