/*
 * Opens a local file in whichever installed app handles its type. The file extension picks a MIME
 * type, AndroidUtils turns the path into a URI, and a view intent is started from the application
 * context.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;
using Android.Content;
using Android.App;
using Microsoft.Maui.ApplicationModel;

namespace DrariTec.Droid
{
    public class OpenPDFAndroid : IOpenPDF
    {
        public void OpenPDF(string filePath)
        {
            string mimeType = "";

            // Determine the file extension
            string extension = Path.GetExtension(filePath).ToLower();

            // Determine the file type/extension
            switch (extension)
            {
                case ".txt":
                    mimeType = "text/plain";
                    break;
                case ".doc":
                case ".docx":
                    mimeType = "application/msword";
                    break;
                case ".pdf":
                    mimeType = "application/pdf";
                    break;
                case ".xls":
                case ".xlsx":
                    mimeType = "application/vnd.ms-excel";
                    break;
                case ".jpg":
                case ".png":
                case ".jpeg":
                    mimeType = "image/jpeg";
                    break;
                default:
                    mimeType = "*/*";
                    break;
            }

            Android.Net.Uri uri = AndroidUtils.GetUriFromFile(filePath);
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, mimeType);
            // SetFlags replaces any flags already on the intent. GrantReadUriPermission lets the
            // receiving app read the URI, and NewTask is required when starting from the
            // application context.
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission | ActivityFlags.NewDocument);
            Application.Context.StartActivity(intent);
        }
    }
}
