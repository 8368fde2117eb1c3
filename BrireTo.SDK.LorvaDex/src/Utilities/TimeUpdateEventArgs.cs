/*
 * Event data pairing a current Position with the Total length, both as TimeSpans.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class TimeUpdateEventArgs : EventArgs
    {
        public TimeSpan Position { get; set; }
        public TimeSpan Total { get; set; }
    }
}
