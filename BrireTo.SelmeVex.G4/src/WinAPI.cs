using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.G4
{
    /// <summary>
    /// The operating-system calls G4 makes on files and windows.
    /// </summary>
    public static partial class WinAPI
    {
        public enum SymbolicLinkFlag
        {
            File = 0,
            Directory = 1,
        }

        /// <summary>
        /// Makes link a symbolic link to target; false when the link cannot be made (it exists, or
        /// the user may not make links).
        /// </summary>
        public static bool CreateSymbolicLink(string link, string target, SymbolicLinkFlag flag)
        {
            try
            {
                if (flag == SymbolicLinkFlag.Directory)
                    Directory.CreateSymbolicLink(link, target);
                else
                    File.CreateSymbolicLink(link, target);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The path a link finally leads to; a path that is no link is returned as it is.
        /// </summary>
        public static string GetFinalPathName(string path)
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            return info.ResolveLinkTarget(true)?.FullName ?? path;
        }

        [Flags]
        public enum RedrawWindowFlags : uint
        {
            Invalidate = 0x1,
            InternalPaint = 0x2,
            Erase = 0x4,
            Validate = 0x8,
            NoInternalPaint = 0x10,
            NoErase = 0x20,
            NoChildren = 0x40,
            AllChildren = 0x80,
            UpdateNow = 0x100,
            EraseNow = 0x200,
            Frame = 0x400,
            NoFrame = 0x800,
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, RedrawWindowFlags flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// The top-level window with exactly this title; a zero handle when there is none.
        /// </summary>
        public static IntPtr GetHandleWindowFromTitle(string title) => FindWindow(null, title);

        /// <summary>
        /// Bluetooth LE needs Windows 10 or later.
        /// </summary>
        public static bool SupportsBLE() => OperatingSystem.IsWindowsVersionAtLeast(10);
    }
}
