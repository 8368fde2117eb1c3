/*
 * Describes a header entry by meter type, an integer project and a visibility flag.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IHeaderItem
{
	MeterType TypeOfMeter { get; set; }
	int Project { get; set; }
	bool Visibility { get; set; }
}
