namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Each value equals its exchange rate in dB.
    /// </summary>
    public enum ExchangeRateId_t
    {
        dose_ex_rate_3dB = 3,
        dose_ex_rate_4dB = 4,
        dose_ex_rate_5dB = 5,
        dose_ex_rate_6dB = 6,

        /// <summary>
        /// offset shares 3 with the 3 dB rate, which keeps the channels contiguous.
        /// </summary>
        offset = dose_ex_rate_3dB, // Make dose rates get a contiguous channel with the offset channel
    }

}
