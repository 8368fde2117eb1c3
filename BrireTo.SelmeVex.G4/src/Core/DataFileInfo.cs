/*
 * Describes one file listed from an instrument, holding its index, icon, name, size, raw
 * timestamp, mode and extension. It also carries status flags that the caller sets as the file is
 * selected, downloaded, translated or marked for delete.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.G4.Core
{
    public class DataFileInfo
    {
        private static BitmapImage USBIcon;
        public DataFileInfo(int index, BitmapImage icon, String fileName, uint filesize, ulong datetime, InstrumentMode mode, String ext, PathType location)
        {
            // USBIcon is static, so the image is built on the first construction and shared by
            // every later instance.
            if (USBIcon == null)
            {
                USBIcon = new BitmapImage(new Uri("..\\Images\\USBFile.png", UriKind.RelativeOrAbsolute));
            }
            // For any other location USB stays null, so only files on USB get the badge image.
            if (location == PathType.USB)
            {
                this.USB = USBIcon;
            }

            Index = index;
            Icon = icon;
            FileName = fileName;
            FileSize = filesize;
            DateTime = datetime;
            Mode = mode;
            // Every status flag starts false, and MarkedForDelete, not set here, keeps its default
            // of false.
            IsSelected = false;
            MarkedForDownload = false;
            DownloadSucceeded = false;
            TranslateSucceeded = false;
            Extension = ext;
            OnUSB = PathType.USB == location;
        }

        public int Index { get; set; }
        public BitmapImage Icon { get; set; }
        public BitmapImage USB { get; set; }
        public String FileName { get; set; }
        public uint FileSize { get; set; }
        public UInt64 DateTime { get; set; }
        public InstrumentMode Mode { get; set; }
        public bool IsSelected { get; set; }
        public bool MarkedForDownload { get; set; }
        public bool DownloadSucceeded { get; set; }
        public bool TranslateSucceeded { get; set; }
        public bool MarkedForDelete { get; set; }
        public string Extension { get; set; }
        public bool OnUSB { get; set; }
    }
}
