/*
 * Writes a MailMessage to a file as raw MIME text, then rewrites that file without its From header
 * lines. The system mail assembly has no public way to serialize a message to a stream, so Save
 * creates its internal MailWriter over the open file and calls MailMessage's non-public Send
 * method through reflection. The reflection steps are chained with null-conditionals, so if any
 * type or member is not found, the later steps are skipped.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public static class MailUtility
    {
        /// <summary>
        /// The filename is opened twice: first to write the message, then after the stream is
        /// closed to read the lines back and rewrite the file.
        /// </summary>
        public static void Save(this MailMessage message, string filename, bool addUnsentHeader = true)
        {
            // FileMode.Create truncates an existing file, so an earlier save at the same path is
            // replaced rather than appended to.
            using (var fs = System.IO.File.Open(filename, FileMode.Create))
            {
                if (addUnsentHeader)
                {
                    // The writer is not disposed, so fs stays open for the MailWriter that
                    // follows. The header bytes land ahead of the MIME content.
                    BinaryWriter w = new BinaryWriter(fs);
                    var bytes = System.Text.Encoding.UTF8.GetBytes("X-Unsent: 1" + Environment.NewLine);
                    w.Write(bytes);
                }

                var assembly = typeof(SmtpClient).Assembly;
                var mailWriterType = assembly.GetType("System.Net.Mail.MailWriter");
                var mailWriterContructor =
                    mailWriterType?.GetConstructor(
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(Stream), typeof(bool) },
                        null);

                // The writer is built on the same fs, so its output follows the optional header
                // line.
                var mailWriter = mailWriterContructor?.Invoke(new object[] { fs, false });

                var sendMethod = typeof(MailMessage).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);

                sendMethod?.Invoke(message, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { mailWriter, true, true }, null);

                // Close is invoked while fs is still open, before the file is read back below.
                var closeMethod = mailWriter?.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);

                closeMethod?.Invoke(mailWriter, BindingFlags.Instance | BindingFlags.NonPublic, null, Array.Empty<object>(), null);
            }
            // Drops header lines that begin with "From". The result array is trimmed to the
            // lines actually kept.
            var lines = File.ReadAllLines(filename);
            var newLines = new string[lines.Length];
            var index = 0;
            var inHeaders = true;
            foreach (var line in lines)
            {
                // The first empty line ends the headers and is itself kept. For example, in "From:
                // a@b", "Subject: x", "", "From here on", only the first line is dropped. The
                // match is case-sensitive.
                if (line.Length == 0)
                {
                    inHeaders = false;
                }
                if (inHeaders && line.StartsWith("From"))
                {
                    continue;
                }
                newLines[index++] = line;
            }
            Array.Resize(ref newLines, index);
            File.WriteAllLines(filename, newLines);
        }
    }
}
