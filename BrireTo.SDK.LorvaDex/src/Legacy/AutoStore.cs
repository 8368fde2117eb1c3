/*
 * Three-way store choice: none, prompt, or store.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum AutoStore
	{ 
		None, 
		Prompt, 
		Store
	}
}
