namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// System license types.
    /// </summary>
    public enum LicenseType
    {
        None = 0,
        Eval = 1,
        HVM = 2
    }

    public enum TabType
    {
        Unknown = 0,
        Setup = 1,
        /// <summary>
        /// Members after Setup number on from 1, so inserting one renumbers every later tab.
        /// </summary>
        CalHistory,
        AudCal,
        Meter,
        Import,
        Fft,
        Xlsx,
        /// <summary>The help tab; 024's TabType gives it 10.</summary>
        Help = 10
    }
}
