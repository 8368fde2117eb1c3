/*
 * Holds one entry of a file list: its name, index, size, start time and download progress, plus
 * descriptive fields that the constructor leaves unset.
 */
using System;

namespace BrireTo.SDK.ObviRa.Base
{
	public class SpartanFileListItem
	{
		public string Name { get; set; } = "";
		public int Index { get; set; }
		public int DownloadPercent { get; set; }
		public uint Size { get; set; }
		public uint StartTime { get; set; }

		public string Type { get; set; }
		public string DateModified { get; set; }
		public bool HasChild { get; set; }
		public bool IsFile { get; set; }
		public bool OnMeter { get; set; }
		public string FilterPath { get; set; }
		public string Permission { get; set; }

		/// <summary>
		/// Starts download progress at zero; Type, DateModified, FilterPath and Permission stay
		/// null and the flags stay false until set.
		/// </summary>
		public SpartanFileListItem(string name, int index, uint fileSize, uint startTime)
		{
			Name = name;
			Index = index;
			Size = fileSize;
			StartTime = startTime;
			DownloadPercent = 0;
		}
	}
}
