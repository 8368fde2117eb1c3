/*
 * Builds an HTML email from JSON fields and attaches a data file and a PDF.
 * SaveEmailWithAttachment then saves the message as an .eml file in the temp folder with an unsent
 * header, and opens it with the shell so the user's mail client shows it. Any failure along the
 * way stops the process and is not rethrown.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class SendEmailPC : ISendEmail
    {
        public void SendEmailWithAttachment(JObject info)
        {
            try
            {
                // A missing key becomes an empty string. An empty from makes the MailAddress
                // constructor throw, so no file is saved.
                string filename = info["filename"]?.ToString() ?? string.Empty;
                string pdfName = info["pdfName"]?.ToString() ?? string.Empty;
                string subject = info["subject"]?.ToString() ?? string.Empty;
                string from = info["from"]?.ToString() ?? string.Empty;
                string body = info["body"]?.ToString() ?? string.Empty;
                // Only the closing tags are appended, so body is expected to already hold the
                // opening markup.
                body += "</body></html>";
                using var mail = new MailMessage();
                mail.From = new MailAddress(from);
                mail.Subject = subject;
                mail.IsBodyHtml = true;
                mail.Body = body;

                // This path is relative to the working directory. For example, "a.csv" gives
                // "Meters/a.csv". filePath is tried only when that file is missing.
                var fileName = @"Meters/" + filename;

                if (!File.Exists(fileName) && info["filePath"] != null)
                {
                    fileName = info["filePath"]?.ToString() ?? string.Empty;

                }
                if (File.Exists(fileName))
                {
                    var attFileName = GetPathProgData.Data(fileName);
                    mail.Attachments.Add(new Attachment(attFileName));
                }

                // A rooted pdfName is used as is. Otherwise "r.pdf" becomes <temp>/pdfOut/r.pdf.
                // This attachment is added without an existence check, so a missing PDF throws and
                // ends the method.
                var pdfFileName = Path.IsPathRooted(pdfName) ? pdfName : Path.Combine(Path.GetTempPath(), "pdfOut", pdfName);
                mail.Attachments.Add(new Attachment(pdfFileName));

                // The fixed name means each call overwrites the previous message file.
                var fullFileName = Path.Combine(Path.GetTempPath(), "myMessage.eml");
                mail.Save(fullFileName, true);

                using var proc = new Process();

                proc.StartInfo.FileName = fullFileName;
                proc.StartInfo.UseShellExecute = true;
                proc.Start();
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }
    }
}
