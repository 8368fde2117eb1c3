namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// AudioData header file - for downloading measurement files from SoundAd
    /// </summary>
    public enum HeaderSize
    {
        Headersize = 44
    } ;

    //--------------------------
    // Audio Layouts
    //--------------------------
    public enum AudioFormat
    {
        /// <summary>
        /// Unknown = 0 is the value of an unset stream type field.
        /// </summary>
        Unknown = 0,
        Raw = 1,
        Wave = 2,
        Ogg = 3
    } //audio stream type for upDowndownload
}
