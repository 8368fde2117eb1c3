/*
 * Bundles an audio format, a token, a record number and two flags as public fields.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
	public struct AudioBlockInfo
	{
		public bool firstRec;

		public AudioFormat format;

		public string token;

		public int audioRecord;

		public bool valid;
	}
}
