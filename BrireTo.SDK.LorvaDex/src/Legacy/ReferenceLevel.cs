/*
 * Two reference-level choices: R10e_5 is 0 and R10e_6 is 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum ReferenceLevel
{
	R10e_5,
	R10e_6
}
