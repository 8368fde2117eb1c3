/*
 * Five int fields; as a struct it defaults to sequential layout, so field order sets the
 * marshalled order.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public struct AudioRecord_t
    {
        public int preRecord;
        public int audioCount;
        public int audioTag;
        public int sampleFreq;
        public int gain;
    }
}
