using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// One band of edits over a range of recorded samples.
    /// </summary>
    public interface IEditBandInfo
    {
        /// <summary>
        /// Edit band ID, used for keys and identification
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// Action decides how the band is applied; Offset matters only for alignment.
        /// </summary>
        EditBandAction Action { get; set; }

        /// <summary>
        /// Index where this edit band begins
        /// </summary>
        int Begin { get; set; }

        /// <summary>
        /// Index where this edit band ends
        /// </summary>
        int End { get; set; }

        /// <summary>
        /// Offset amount for the alignment action.  Only used for the alignment action.
        /// </summary>
        float Offset { get; set; }
        int PrevBegin { get; set; }
        int PrevEnd { get; set; }
        float PrevOffset { get; set; }
        bool LastBand { get; set; }
    }
}
