/*
 * Holds five 32-bit integers for an audio recording, tagged with ISupportByteArrayConversion.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region AudioRecord_t
	public struct AudioRecord_t : ISupportByteArrayConversion
	{
		public Int32 preRecord;
		public Int32 audioCount;
		public Int32 audioTag;
		public Int32 sampleFreq;
		public Int32 gain;
	}
	#endregion AudioRecord_t
}
