using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;
using Microsoft.VisualBasic.FileIO;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Deletes files and folders, to the recycle bin or for good. Each method returns an empty
	/// string on success, else the error message.
	/// </summary>
	public class RecycleBin : IRecycleBin
	{
		public string DeleteFile(string file, bool recycleBin) =>
			recycleBin ? DeleteFileToRecycleBin(file) : DeleteFilePermanently(file);

		public string DeleteFolder(string path, bool recycleBin) =>
			recycleBin ? DeleteFolderToRecycleBin(path) : DeleteFolderPermanently(path);

		public string DeleteFileToRecycleBin(string file) =>
			Try(() => FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin));

		public string DeleteFolderToRecycleBin(string path) =>
			Try(() => FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin));

		public string DeleteFilePermanently(string file) => Try(() => File.Delete(file));

		public string DeleteFolderPermanently(string path) => Try(() => Directory.Delete(path, true));

		private static string Try(Action action)
		{
			try
			{
				action();
				return string.Empty;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}
	}
}
