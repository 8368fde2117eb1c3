namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.MetaData;

    /// <summary>
    /// MetaBlock that handles reverberation time analysis "decay" information
    /// </summary>
    public interface IRt60DecayInfo
    {
        /// <summary>Which reverb decay slope we use, indexed [0..3] for T-10, T-20, T-30 and T-EDT</summary>
        int WhichDecay { get; set; }

        /// <summary>
        /// Marks a decay that is left out of the analysis.
        /// </summary>
        bool Excluded { get; set; }

    }

    /// <summary>
    /// Meta block carrying the list of decays; the list may be null.
    /// </summary>
    public interface IRt60DecayMetaBlock : IMetaBlock
    {
        List<Rt60DecayInfo>? Decays { get; set; }
    }
}
