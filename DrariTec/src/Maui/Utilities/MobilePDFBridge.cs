/*
 * Saves PDFs handed over as base64 text and opens them with the system launcher. SavePDF2 decodes
 * the text, writes the bytes under the app data directory with the given name, opens the file
 * unless silent, and returns its path. SavePDF is the non-silent form. PrintViewToPdf hands
 * printing to the web view itself when the browser is a HybridWebView.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using BrireTo.SelmeVex.HybridWebView;
using HybridWebView = BrireTo.SelmeVex.HybridWebView.HybridWebView;


namespace DrariTec.Maui.Utilities
{
       class MobilePDFBridge : PDFBridge
    {
        public MobilePDFBridge(IPersistenceManager persistenceManager)
        {

        }

        public override Task SavePDF(string body, string name)
        {
            return SavePDF2(body, name, false);
        }

        /// <summary>
        /// Text that is not valid base64 makes FromBase64String throw, and the exception reaches
        /// the caller.
        /// </summary>
        public override async Task<string> SavePDF2(string body, string name, bool silent)

        {
            // Retrieves the contents of the "body" element.

            var bodyContents = body;

            // Converts base64-encoded contents to a byte array.

            byte[] data = Convert.FromBase64String(bodyContents);

            // Writes the PDF data to a file at the predetermined location.

            var filePath = await SaveFileAsync(data, name);

            if (!silent)
            {

                await OpenPDFFile(filePath);
            }

            return filePath;

        }


        public async Task<string> SaveFileAsync(byte[] data, string fileName)
        {
            var filePath = System.IO.Path.Combine(FileSystem.Current.AppDataDirectory, fileName);
            // File.Create replaces any existing file of the same name.
            using var stream = File.Create(filePath);
            await stream.WriteAsync(data, 0, data.Length);
            return filePath;
        }

        public override async Task PrintViewToPdf(string defaultFileName, ILDWebBrowser browser)
        {
            // Browsers of other types produce no PDF, and the task completes.
            if (browser is HybridWebView hybridWebView)
            {
                await hybridWebView.PrintToPdfAsync(defaultFileName);
            }
        }

        private async Task OpenPDFFile(string filePath)
        {

            try
            {
                if (string.IsNullOrWhiteSpace(filePath) ||
                    !File.Exists(filePath))
                {
                    Console.WriteLine($"File not found: {filePath}");
                    return;
                }

                // Failures to open are swallowed below, so SavePDF2 still returns the path.
                await Launcher.Default.OpenAsync(
                    new OpenFileRequest
                    {
                        File = new ReadOnlyFile(filePath)
                    });
            }
            catch (Exception)
            {
            }

        }



    }
}
