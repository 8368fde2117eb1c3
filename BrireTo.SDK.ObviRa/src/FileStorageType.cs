namespace BrireTo.SDK.ObviRa
{
	/// <summary>The fs value of the filecmd SDK function: 0 the meter's SD card, 1 its USB drive.</summary>
	public enum FileStorageType
	{
		Sd = 0,
		UsbDrive = 1,
	}
}
