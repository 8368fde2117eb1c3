/*
 * A text marker tied to a row, a column and a worksheet, stamped with two Unix time values, one
 * uint and one ulong.
 */
using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;


namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class MarkerInfo : IMarkerInfo
    {
        public string Content { get; set; }

        public int Row { get; set; }
        public int Column { get; set; }

        public uint UnixTimeStamp { get; set; }
        public ulong UnixTimeStampMs { get; set; }

        public string Worksheet { get; set; }

        /// <summary>
        /// Default marker has empty content and worksheet, position 0,0, and both time stamps zero.
        /// </summary>
        public MarkerInfo() :
            this(string.Empty, 0, 0, 0u, 0ul, string.Empty)
        {
            // Nothing more to do
        }

        /// <summary>
        /// Copies through the main constructor, so null text in src becomes empty. A null src
        /// throws.
        /// </summary>
        public MarkerInfo(MarkerInfo src) :
            this(src.Content, src.Row, src.Column, src.UnixTimeStamp, src.UnixTimeStampMs, src.Worksheet)
        {
            // Nothing more to do
        }



        public MarkerInfo(string content, int row, int column, uint timeStamp, ulong timeStampMs, string worksheet)
        {
            // Content and Worksheet are normalised from null to empty. The two time stamps are
            // stored as given and not checked against each other.
            Content = content ?? string.Empty;
            Row = row;
            Column = column;
            UnixTimeStamp = timeStamp;
            UnixTimeStampMs = timeStampMs;
            Worksheet = worksheet ?? string.Empty;
        }


    }
}
