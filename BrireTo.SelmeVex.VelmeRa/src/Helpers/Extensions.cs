using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.VelmeRa.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Извлечь из текущего потока и записать в предоставленный поток
        /// </summary>
        /// <param name="count">Количество байт для копирования</param>
        public static int CopyBytesTo(this Stream source, Stream dest, int count)
        {
            var nBytesTotalCopied = 0;
            if (count <= 0 || !source.CanRead || !dest.CanWrite) return nBytesTotalCopied;

            var reader = new BinaryReader(source);
            var writer = new BinaryWriter(dest);
            var b = new byte[81920];
            try
            {
                // A read of 0 bytes ends the loop, so a drained source cannot spin forever.
                for (int nBytesRead = -1; nBytesTotalCopied < count && source.CanRead && dest.CanWrite && nBytesRead != 0; nBytesTotalCopied += nBytesRead)
                {
                    nBytesRead = reader.Read(b, 0, Math.Min(b.Length, count - nBytesTotalCopied));
                    writer.Write(b, 0, nBytesRead);
                }
            }
            catch (Exception)
            {
            }
            return nBytesTotalCopied;
        }

        public static void ScrollToDelta(this ScrollViewer scroller, double delta)
        {
            // Moves against the wheel delta at 60%, e.g. delta 120 scrolls up by 72.
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset - (delta * 0.6));
        }

        /// <summary>
        /// Convenience method to return a complete byte string as undelimited lower-case hex characters such as "ff01ab1c"
        /// </summary>
        public static string ToReadableString(this IEnumerable<byte> data)
        {
            return BitConverter.ToString(data.ToArray()).ToLower().Replace("-", "");
        }

        /// <summary>
        /// Convenience method to return the first six bytes in reverse order as lower-case two-hex-character colon-delimited format such as "1c:ab:01:ff"
        /// </summary>
        public static string ToAddressString(this IEnumerable<byte> data)
        {
            // Takes at most six bytes, then reverses their order, e.g. 01 02 03 gives "03:02:01".
            return string.Join(":", BitConverter.ToString(data.Take(6).ToArray()).ToLower().Split(new char[] { '-' }).Reverse());
        }
    }
}
