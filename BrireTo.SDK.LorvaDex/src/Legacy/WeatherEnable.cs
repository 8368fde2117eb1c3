namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The numeric values are explicit so that stored or transmitted settings keep their meaning.
    /// </summary>
    public enum WeatherEnable
    {

        /// <summary>
        /// No Weather Data
        /// </summary>
        None = 0,
        /// <summary>
        /// Weather Data comes from meters internal ADCs
        /// </summary>
        WeatherInt = 1,
        /// <summary>
        /// Weather Data comes from an external Vaisala Sensor
        /// </summary>
        Vaisala = 2
    }
}
