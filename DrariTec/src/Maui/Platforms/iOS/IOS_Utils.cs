/*
 * Turns a path into a file NSUrl only when File.Exists finds the file; a missing file, a folder or
 * a null path gives null.
 */
using Foundation;
using System.IO;

namespace DrariTec.Maui.Platforms.iOS
{
    public static class IOS_Utils
    {
        public static NSUrl? GetUrlFromFile(string filepath)
        {
            if (File.Exists(filepath))
            {
                return NSUrl.CreateFileUrl(filepath, null);
            }
            else
            {
                return null;
            }
        }
    }
}
