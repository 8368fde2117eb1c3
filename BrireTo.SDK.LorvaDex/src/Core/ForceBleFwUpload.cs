namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Mode to force ble uploads.  Need to add to deviceinfo on start up, so it will
	/// suppress the writes in the firmware.  So need to stop and start DLL to make this work
	/// </summary>
    public enum ForceBleFwUpload
    {
        /// <summary>
        /// Default is 0.
        /// </summary>
        Default,
        Always,
        Never
    }
}
