/*
 * Lets an object expose a read-write flag marking it as suspended.
 */
namespace BrireTo.SDK.LorvaDex.Interface;
public interface ISuspendable
{
	bool Suspended { get; set; }
}
