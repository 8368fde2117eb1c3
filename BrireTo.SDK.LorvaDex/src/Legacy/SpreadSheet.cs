namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum SpreadsheetTab
    {
        TimeHistory = 0,
        ObaX = 1,
        ObaY = 2,
        ObaZ = 3,
        ObaSum = 4       
    }
    /// <summary>
    /// Values begin at 9106, so they do not overlap SpreadsheetTab values 0 to 4.
    /// </summary>
    public enum StartupTab // will index in WPF tab control
    {
        // if someone changes the order of the normal tabs,
        // they will index different places here....
        Live = 9000+106,
        Overall = 9000 + 107,
        SessionLog = 9000 + 108,
        Current = 9000 + 109,
        Measurement = 9000 + 110,
        Events = 9000 + 111,
        TimeHistory = 9000 + 112
    }
}
