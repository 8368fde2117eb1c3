/*
 * Cloud storage target: SFTP, Dropbox or Google Drive.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum CloudStorage
	{ 
		SFTP, 
		Dropbox, 
		GoogleDrive
	}
}
