using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Windows file-system helpers: the network path behind a mapped drive letter, and full
	/// access to a file for every user (so files written by a service can be used by the desktop
	/// program). Where Windows is not there, the drive comes back unchanged and no access is
	/// changed.
	/// </summary>
	public class FileSystemHelper : IFileSystemHelper
	{
		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

		public string GetMappedDrivePath(string drive)
		{
			try
			{
				var localName = drive.TrimEnd('\\', ':') + ":";
				int length = 512;
				var remoteName = new StringBuilder(length);
				if (WNetGetConnection(localName, remoteName, ref length) == 0)
					return remoteName.ToString();
			}
			catch (Exception)
			{
			}
			return drive;
		}

		public void GrantAccessToFile(string path)
		{
			try
			{
				var info = new FileInfo(path);
				var security = info.GetAccessControl();
				var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
				security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow));
				info.SetAccessControl(security);
			}
			catch (Exception)
			{
			}
		}
	}
}
