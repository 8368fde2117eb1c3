namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Values of SoundRecord.Type set by the block parser. AllChannels is the type 024's SoundRecord
    /// gives a clip read from a WAV file (11); a voice annotation has no type in the file and takes 0.
    /// </summary>
    public static class AudioType
    {
        public const int Voice = 0;
        public const int AllChannels = 11;
    }
}
