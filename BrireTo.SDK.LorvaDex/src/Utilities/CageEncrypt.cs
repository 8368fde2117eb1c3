/*
 * Decodes a file tagged with a four-byte CAGE marker by subtracting a key, byte by byte, read from
 * an embedded resource, and writes the result to a file named after the input.
 */
using System;
using System.IO;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class CageEncrypt
    {
        public static string DecryptCageFile(string updateOrDfuFile)
        {
            // The output name drops the directory and extension, so "dir/update.cage" is written
            // as "update" relative to the current directory; the name is returned even when
            // nothing was written.
            string toReturn = Path.GetFileNameWithoutExtension(updateOrDfuFile);

            foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                Console.WriteLine(res);
            }

            byte[] cageBytes = Embedded.CageBytes;
            byte[] encBytes = File.ReadAllBytes(updateOrDfuFile);
            byte[] unencrypted = new byte[Math.Max(encBytes.Length - 4, 0)];
            // Files without the marker are not decoded, and no output file is written.
            if ((encBytes[0] == 'C') && (encBytes[1] == 'A') &&
                 (encBytes[2] == 'G') && (encBytes[3] == 'E'))
            {
                for (int i = 4; i < encBytes.Length; i++)
                {
                    // Subtraction wraps modulo 256: encoded 16 minus key 32 gives -16, which is
                    // stored as 240.
                    int index = encBytes[i] - cageBytes[i - 4];
                    if (index < 0)
                    {
                        index += 256;
                    }

                    unencrypted[i - 4] = (byte)index;
                }

                File.WriteAllBytes(toReturn, unencrypted);
            }

            return toReturn;
        }


        public static class Embedded
        {
            /// <summary>
            /// Yields null when the named resource is absent.
            /// </summary>
            public static byte[] CageBytes
            {
                get
                {
                    string executable = "BrireTo.SDK.LorvaDex.cage.bmp";
                    using (Stream stream = Assembly.GetExecutingAssembly().
                        GetManifestResourceStream(executable))
                    {
                        return stream?.ReadBytes((int)stream.Length);
                    }
                }
            }
        }
    }
}
