namespace BrireTo.Modules.LDAudioPlayer
{
    /// <summary>
    /// The player a report cell starts: open while one of its records plays. ClosePlayer stops it
    /// (G4 does so when its main window is activated, so nothing plays on behind it).
    /// </summary>
    public static class AudioPlayerDialog
    {
        internal static LDAudioPlayer Current { get; set; }

        public static bool IsOpen => Current != null;

        public static void ClosePlayer() => Current?.Stop();
    }
}
