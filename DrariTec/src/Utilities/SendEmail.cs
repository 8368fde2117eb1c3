/*
 * Opens the platform email composer with an HTML message built from the "filename", "pdfName",
 * "subject" and "body" fields of a JSON object. When geolocation is supported, available and
 * enabled, it adds a map link to the device position. It then closes the HTML, attaches the data
 * file and the PDF if they exist, and passes the message on. Being async void, it cannot be
 * awaited, and every failure is only written to the console.
 */
using GeolocatorPlugin;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices.Sensors;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;


namespace DrariTec.Utilities
{
    public class SendEmail : ISendEmail
    {
        public async void SendEmailWithAttachment(JObject info)
        {
            try
            {
                // A missing key gives null.
                string filename = (string)info["filename"];
                string pdfname = (string)info["pdfName"];
                string subject = (string)info["subject"];
                string body = (string)info["body"];

                try
                {
                    if (CrossGeolocator.IsSupported && CrossGeolocator.Current.IsGeolocationAvailable && CrossGeolocator.Current.IsGeolocationEnabled)
                    {
                        var gpsPosition = await Geolocation.GetLocationAsync();

                        // Invariant culture keeps a dot as decimal separator so the URL stays
                        // valid: 48.1 and 11.5 give "48.1,11.5" even where the current culture
                        // writes "48,1".
                        var link = $"https://www.google.com/maps/place/{gpsPosition.Latitude.ToString(CultureInfo.InvariantCulture)},{gpsPosition.Longitude.ToString(CultureInfo.InvariantCulture)}";

                        // The visible link text uses current-culture formatting, unlike the URL.
                        body += $"<div>{Resources.GIDS_MobileDeviceGps}: <a href='{link}'>{gpsPosition.Latitude.ToString()}°, {gpsPosition.Longitude.ToString()}°</a> </div>";
                    }
                }
                catch (Exception ex)
                {
                    // A location failure only drops the GPS line; the email is still composed.
                    Console.WriteLine("EXCEPTION! SendEmail.cs; SendEmailWithAttachment(); #1: Details: " + ex.Message + ex.StackTrace);
                }

                // Only closing tags are added, so the caller's body must already open the html and
                // body elements.
                body += "</body></html>";

                // Used as a full path as given, and attached with content type "LD7".
                var fullFilenameNoExt = filename;

                //A pdf will be stored in a temp directory. 
                string fullPdfName;
                // A relative PDF name resolves under a "pdfout" folder in the temp directory; for
                // example, "report.pdf" becomes <temp>/pdfout/report.pdf.
                if(Path.IsPathRooted(pdfname))
                    fullPdfName = pdfname;
                else
                    fullPdfName = Path.Combine(Path.GetTempPath(), "pdfout", pdfname);

                // The recipient list is empty, so recipients are entered in the composer.
                var message = new EmailMessage
                {
                    Subject = subject,
                    Body = body,
                    BodyFormat = EmailBodyFormat.Html,
                    To = new List<string>()
                };

                // A missing file is skipped without notice, so the message can go out without
                // attachments.
                if (File.Exists(fullFilenameNoExt))
                {
                    message?.Attachments?.Add(new EmailAttachment(fullFilenameNoExt, "LD7"));
                }
                if (File.Exists(fullPdfName))
                {
                    message?.Attachments?.Add(new EmailAttachment(fullPdfName, "pdf"));
                }

                // Failures such as no available email app are logged by the outer catch.
                await Email.Default.ComposeAsync(message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("EXCEPTION! SendEmail.cs; SendEmailWithAttachment(); #2: Details: " + ex.Message + ex.StackTrace);
            }
        }
    }
}
