/*
 * Sends an email through the system chooser, carrying a plain-text body and up to two attachments.
 * The caller passes a JObject with the subject, body text and file names. When geolocation is
 * available, a map link with the device position is appended first. The data file is copied into
 * the app cache before its URI is built, while the PDF is attached from its own path. Every
 * failure is written to the console rather than thrown to the caller.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Android.Net;
using Android.App;
using Android.Content;
using Android;
using System.IO;
using AndroidX.Core.Content;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using Android.OS;
using Newtonsoft.Json.Linq;
using GeolocatorPlugin;
using BrireTo.SDK.MimeMex.Properties;
using Android.Text;
using Microsoft.Maui.Storage;

namespace DrariTec.Droid
{
    public class SendEmailAndroid : ISendEmail
    {
        /// <summary>
        /// The method is async void, so callers cannot await it or observe its errors; the outer
        /// catch logs anything that escapes the steps below.
        /// </summary>
        public async void SendEmailWithAttachment(JObject info)
        {
            try
            {
                // A missing key yields null for that field. Later checks treat a null filename or
                // pdfName as "no attachment".
                var filename = (string)info["filename"];
                var subject = (string)info["subject"];
                var body = (string)info["body"];
                var noHtml = (string)info["noHtml"];
                var pdfName = (string)info["pdfName"];
                
                // Geolocation is attempted only when the plugin is supported and location is both
                // available and enabled; otherwise the email goes out without a position.
                if(CrossGeolocator.IsSupported && CrossGeolocator.Current.IsGeolocationAvailable && CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    try
                    {
                        var locator = CrossGeolocator.Current;
                        locator.DesiredAccuracy = 100;
                        // The arguments are a three-second timeout, no cancellation token, and a
                        // request to include heading.
                        var position = await locator.GetPositionAsync(TimeSpan.FromSeconds(3), null, true);
                        // The Invariant formatting forces a dot as the decimal separator. For
                        // example, 48.5 and 9.25 give ".../place/48.5,9.25" even under a
                        // comma-decimal culture, where plain interpolation would produce
                        // "48,5,9,25".
                        string mapLink = FormattableString.Invariant($"https://www.google.com/maps/place/{position.Latitude},{position.Longitude}");
                        // Unlike the link, the displayed coordinates use the current culture's
                        // number format.
                        body += $"<div>{Resources.GIDS_MobileDeviceGps}: <a href='{mapLink}'>{position.Latitude.ToString()}°, {position.Longitude.ToString()}°</a> </div>";
                        noHtml += $"\n\n{Resources.GIDS_MobileDeviceGps}: {position.Latitude.ToString()}°, {position.Longitude.ToString()}°";
                        noHtml += $"\n{mapLink}\n";
                    }
                    catch (Exception ex)
                    {
                        // A timeout or location failure is only logged, and the email continues
                        // without the position text.
                        System.Console.WriteLine("EXCEPTION! #1 SendEmailAndroid.cs; SendEmailWithAttachment(); Details: " + ex.Message + ex.StackTrace); 
                    }
                }

                body += "</body></html>";

                var emailIntent = new Intent(Intent.ActionSendMultiple);
                // The rfc822 type limits the chooser to apps that accept email messages.
                emailIntent.SetType("message/rfc822");

                // Assign email fields
                emailIntent.PutExtra(Intent.ExtraSubject, subject);
                // The plain-text variant of the body is the text the mail app receives.
                emailIntent.PutExtra(Intent.ExtraText, noHtml);

                // Create a list of URIs for attachments
                var uris = new List<IParcelable>();

                // The data file is attached only if it exists. It is first copied into the cache
                // directory, and the URI is built from that copy.
                if (File.Exists(filename))
                {
                    // Add crypted file
                    var strPath = ExportFileToSharedCache(filename);
                    try
                    {
                        // If the copy failed, strPath may be empty or point to a missing file. An
                        // exception from the URI conversion then skips this attachment.
                        Android.Net.Uri? uriCryptFile = AndroidUtils.GetUriFromFile(strPath);
                        uris.Add(uriCryptFile);
                    }
                    catch(Exception ex)
                    {
                        System.Console.WriteLine("EXCEPTION! #2 SendEmailAndroid.cs; SendEmailWithAttachment(); Details: " + ex.Message + ex.StackTrace); 
                    }
                }

                if(!string.IsNullOrEmpty(pdfName))
                {
                    string pdfFilePath;
                    // A relative name is resolved under the temp folder. For example, "report.pdf"
                    // becomes "<temp>/pdfout/report.pdf", while "/x/report.pdf" is used as is.
                    if (Path.IsPathRooted(pdfName))
                    {
                        pdfFilePath = pdfName;
                    }
                    else
                    {
                        pdfFilePath = Path.Combine(Path.GetTempPath(), "pdfout", pdfName);
                    }
                    // A PDF that does not exist is skipped without logging.
                    if (File.Exists(pdfFilePath))
                    {
                        try
                        {
                            Android.Net.Uri? uriPdfFile = AndroidUtils.GetUriFromFile(pdfFilePath);
                            uris.Add(uriPdfFile);
                        }
                        catch(Exception ex)
                        {
                            System.Console.WriteLine("EXCEPTION! #3 SendEmailAndroid.cs; SendEmailWithAttachment(); Details: " + ex.Message + ex.StackTrace); 
                        }
                    }
                }

                // Assign attachments
                if (uris.Count > 0)
                {
                    // Attachment URIs and the read grant are set only when at least one URI was
                    // added.
                    emailIntent.PutParcelableArrayListExtra(Intent.ExtraStream, uris);
                    emailIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    emailIntent.AddFlags(ActivityFlags.NewTask);
                }

                // Create the chooser
                var intent = Intent.CreateChooser(emailIntent, "Email:");
                intent.AddFlags(ActivityFlags.NewTask);
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                // The chooser wrapper carries its own NewTask and read-grant flags. It is started
                // from the current MAUI activity with request code 1.
                Platform.CurrentActivity.StartActivityForResult(intent, 1);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("EXCEPTION! #4 SendEmailAndroid.cs; SendEmailWithAttachment(); Details: " + ex.Message + ex.StackTrace); 
            }
        }

        /// <summary>
        /// On API 24 and later the legacy parsing mode is passed explicitly; older versions use the
        /// one-argument overload.
        /// </summary>
        private static ISpanned PrepareHtml(string body)
        {
            ISpanned textSpanned;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                textSpanned = Html.FromHtml(body, FromHtmlOptions.ModeLegacy);
            }
            else
            {
                textSpanned = Html.FromHtml(body);
            }

            return textSpanned;
        }

        /// <summary>
        /// Copies a file into the app cache directory, under a subfolder named after the source
        /// file's parent folder. For example, ".../files/Reports/a.dat" becomes
        /// "&lt;cache&gt;/Reports/a.dat".
        /// </summary>
        private string ExportFileToSharedCache(string fileToExport)
        {
            string strDesPath = string.Empty;
            var cacheDir = Application.Context?.CacheDir?.AbsolutePath;
            var dirName = Path.GetDirectoryName(fileToExport);
            // When the directory has no "/", LastIndexOf returns -1, so the substring starts at 0
            // and the whole directory name is used.
            string parentDirName = dirName.Substring(dirName.LastIndexOf("/") + 1);
            var iNmeDirTo = Path.Combine(cacheDir, parentDirName);
            try
            {
                // Copy the local cache/temp file out to a location that is a share source, as we can't send a local cache file in mail
                // Open the source file for reading. 
                byte[] bytes;
                using (FileStream fsSource = new FileStream(fileToExport,
                                           FileMode.Open, FileAccess.Read))
                {
                    // The whole file is read into memory at once, sized by the stream length.
                    bytes = new byte[fsSource.Length];
                    // Read the source file into a byte array.
                    fsSource.ReadExactly(bytes);
                }
      
                // This path is assigned before any writing happens. If the write then fails, the
                // caller still gets this path even though the copy may be missing or partial. If
                // the read fails earlier, the caller gets an empty string.
                strDesPath = Path.Combine(iNmeDirTo, Path.GetFileName(fileToExport));
                iNmeDirTo += '/';
                // Create the directory if it does not exist.
                Directory.CreateDirectory(iNmeDirTo);
                
                // Write the byte array to the destination file.
                using (FileStream fsDestination = new FileStream(strDesPath,
                                                      FileMode.Create, FileAccess.Write))
                {
                    // FileMode.Create overwrites a copy left by an earlier send.
                    fsDestination.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("EXCEPTION! SendEmailAndroid.cs; ExportFileToSharedCache(); Error occurred while copying file: " + ex.Message + ex.StackTrace);
            }
            return strDesPath;
        }
    }
}
