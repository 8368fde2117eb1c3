/*
 * Holds one file entry as plain settable properties; nothing validates or links them, and the
 * constructor fills only the values it takes.
 */
using System;

namespace BrireTo.SDK.ObviRa.Models
{
    public class SpartanFileListItem
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public int DownloadPercent { get; set; }
        public uint Size { get; set; }             // uint  0 to 4,29 Billion
        public uint StartTime { get; set; } // as Date
        public string Type { get; set; }
        public string DateModified { get; set; }
        public bool HasChild { get; set; }
        public bool IsFile { get; set; }
        public bool OnMeter { get; set; }


        public string FilterPath { get; set; }
        public string Permission { get; set; }
        /// <summary>
        /// Sets name, index, size and start time and starts DownloadPercent at zero; every other
        /// property keeps its default (null or false) until set.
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
