/*
 * Replaces every "∞" in a text file with the string form of float.MaxValue, writes the result to a
 * destination file, and reports whether any replacement was made. Files under 1 MiB are read whole
 * into memory. Larger files are streamed line by line, so the full text is never held at once.
 */
using System;
using System.IO;

namespace BrireTo.SDK.TelvoTec
{
    public class HvmFileErrorRepairUtilities
    {
        public bool ProcessFile(string sourceFileName, string destFileName)
        {
            var result = false;

            var fi = new FileInfo(sourceFileName);
            // 1048576 bytes is 1 MiB, so a file of exactly that size takes the streaming path.
            if (fi.Length < 1048576L)
                result = ProcessFileInMemory(sourceFileName, destFileName);
            else
                result = ProcessFileInChunks(sourceFileName, destFileName);

            return result;
        }

        bool ProcessFileInChunks(String srcName, String filename)
        {
            var result = false;
            // The destination is created or truncated before any reading, so on this path it is
            // written even when nothing is replaced, unlike the in-memory path.
            using (FileStream fs = new	FileStream(filename, FileMode.Create, FileAccess.Write))
            using (FileStream src = new FileStream(srcName, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(src))
            using (StreamWriter tw = new StreamWriter(fs))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    var preprocessedSample = line.Replace("∞", float.MaxValue.ToString());
                    if (line != preprocessedSample)
                        result = true;
                    tw.WriteLine(preprocessedSample);
                }
            }
            return result;
        }

        bool ProcessFileInMemory(String srcName, String filename)
        {
            var result = false;
            // Read the file into a string
            string fileContent = File.ReadAllText(srcName);

            // Perform the preprocessing steps on the string
            var preprocessedSample = fileContent.Replace("∞", float.MaxValue.ToString());

            // Write the preprocessed file back to disk
            if (fileContent != preprocessedSample)
            {
                File.WriteAllText(filename, preprocessedSample);
                result = true;
            }
            return result;
        }
    }
}
