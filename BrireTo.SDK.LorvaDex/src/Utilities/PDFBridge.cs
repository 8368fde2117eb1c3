/*
 * Saves a base64-encoded PDF to disk and returns the written path, or an empty string on failure.
 * SavePDF2 hands its work to the IDispatcherHelper from the default service container and returns
 * that helper's task. Outcomes are reported through WeakReferenceMessenger: an "OpenPdfFile"
 * message on success when not silent, and a "ShowErrorMsgBox" message on any failure. SavePDF
 * always saves silently, and PrintViewToPdf completes at once without doing anything.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class PDFBridge : IPDFBridge
    {
        public virtual Task<string> SavePDF2(string body, string name, bool silent)
        {
            var output = Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi<string>(() =>
            {
                string path;
                // A rooted name is used as given; any other name goes into a "pdfout" folder under
                // the system temp path.
                if (Path.IsPathRooted(name))
                {
                    path = name;
                }
                else
                {
                    var folder = Path.Combine(Path.GetTempPath(), "pdfout");
                    path = Path.Combine(folder, name);
                }

                string errMsg = String.Empty;

                try
                {
                    // The target folder is created first so that a new name under "pdfout" can be
                    // written on first use.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    byte[] bytes = Convert.FromBase64String(body);
                    File.WriteAllBytes(path, bytes);
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                    // An empty path tells the caller the save failed, and it is also what the
                    // returned task yields.
                    path = "";
                }

                // The error box is sent even when silent is true, so silent only suppresses the
                // open request.
                if (!silent && String.IsNullOrEmpty(errMsg))
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("OpenPdfFile", path));
                }
                else if (!String.IsNullOrEmpty(errMsg))
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("ShowErrorMsgBox", errMsg));
                }

                return path;
            });

            return output;
        }
        public virtual Task SavePDF(string body, string name)
        {
            return SavePDF2(body, name, true);
        }

        public virtual Task PrintViewToPdf(string defaultFileName, ILDWebBrowser browser)
        {
            return Task.CompletedTask;
        }
    }
}
