/*
 * Block header with an Int32 tag, the same underlying type as BlockTag, followed by unsigned
 * length, version, this_prev and record-count fields.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region BlockHeader_t

	public struct BlockHeader_t : ISupportByteArrayConversion
	{
		public Int32 tag;
		public UInt32 length;
		public UInt32 ver;
		public UInt32 this_prev;
		public UInt32 records;
	}
	#endregion BlockHeader_t
}
