/*
 * Two property kinds: Measurement (value 0) or System (value 1).
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum PropertyType
{
	Measurement,
	System
}
