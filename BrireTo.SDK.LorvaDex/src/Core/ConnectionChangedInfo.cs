/*
 * Pairs the current and previous connection, both null until assigned.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class ConnectionChangedInfo
    {
        public ILDConnection Current { get; set; } = null;
        public ILDConnection Previous { get; set; } = null;
    }
}
