/*
 * Five header fields in declaration order: a signed tag, then four unsigned values.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public struct BlockHeader_t
    {
        public int tag;
        public uint length;
        public uint ver;
        public uint this_prev;
        public uint records;
    }
}
