using BrireTo.SDK.LorvaDex.Archive;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// A Class to represent an Time Interval
    /// Used by G4 Google charts line chart (Task 1236) data
    /// </summary>
    public class EventBand
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_from"></param>
        /// <param name="_to"></param>
        /// <param name="_title"></param>
        public EventBand(long _from, long _to, string _title)
        {
            from = _from;
            to = _to;
            title = _title;
        }

        /// <summary>
        /// The Unix Time start
        /// </summary>
        public long from { get; set; }

        /// <summary>
        /// The Unix Time end
        /// </summary>
        public long to { get; set; }

        /// <summary>
        /// the tooltip
        /// </summary>
        public string title { get; set; }
    }

    /// <summary>
    /// A class to represent an Event
    /// </summary>
    public class EventPkt
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_band"></param>
        /// <param name="_sndRecIndex"></param>
        public EventPkt(EventBand _band, uint _sndRecIndex)
        {
            band = _band;
            sndRecIndex = _sndRecIndex;
        }

        public EventBand band { get; set; }

        public uint sndRecIndex { get; set; }
    }
}
