/*
 * Names an audio format: raw, WAVE, Ogg, or unknown.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum AudioFormat
	{
		Unknown,
		Raw,
		Wave,
		Ogg,
	}
}
