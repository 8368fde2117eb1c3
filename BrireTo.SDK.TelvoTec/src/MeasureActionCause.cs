using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Bits of a time-history action record (TimeHistoryRecord.Action) that the block parser tests:
    /// a save ends a measurement (the stop action), a restart begins the next one (the run action).
    /// </summary>
    public static class MeasureActionCause
    {
        public const uint Save = (uint)ActionCause.ActionStop;
        public const uint Restart = (uint)ActionCause.ActionRun;
    }
}
