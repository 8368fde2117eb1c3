/*
 * RT60 excitation method: Impulse (0) or Interrupted (1).
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60Method
{
	Impulse,
	Interrupted
}
