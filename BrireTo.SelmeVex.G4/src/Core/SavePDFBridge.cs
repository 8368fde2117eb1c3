using BrireTo.SelmeVex.G4.Dialogs;
using CefSharp;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Win32;
using System;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// The class handles writing PDF data to the file system.
    /// Used in conjuntion with an html page to generate the PDF content.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class SavePDFBridge : PDFBridge
    {
        private readonly IPersistenceManager _options;
        private string _directoryKey;
        private readonly Window _owner;
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="directoryKey"></param>
        public SavePDFBridge(IPersistenceManager options, string directoryKey, Window owner)
        {
            _options = options;
            _directoryKey = directoryKey;
            _owner = owner;
        }

        /// <summary>
        /// Returns the saved path, or "" when the user cancels or saving fails; failures are shown
        /// in a message box. Must run on the UI thread.
        /// </summary>
        private string SavePdfInternal(string body, string name, TaskCompletionSource<string> tcs)
        {
            string fileName = "";

            try
            {
                SaveFileDialog saveFileDialog;
                bool? dialogResult;

                try
                {
                   saveFileDialog = CreatePdfSaveDialog(name);
                   dialogResult = saveFileDialog.ShowDialogSafe(_owner);
                }
                catch
                {
                    // Need to create the filter after I've catch this exception.
                    // I'll get a System.Runtime.InteropServices.COMException (0x80070057) if the InitialDirectory setting was invalid in the catch.
                    // this normally happens when I update to a new laptop but the OpenOption setting remain the same.
                    saveFileDialog = CreatePdfSaveDialog(name, string.Empty);
                    dialogResult = saveFileDialog.ShowDialogSafe(_owner);
                }

                if (dialogResult == true)
                {
                    // Remembers the chosen folder before writing the file, so it is kept even if
                    // the write fails.
                    App.Options.Set("Options", this._directoryKey, System.IO.Path.GetDirectoryName(saveFileDialog.FileName));
                    // Base64-encoded string of the PDF bytes
                    var bytes = System.Convert.FromBase64String(body);
                    using (var stream = saveFileDialog.OpenFile())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Close();
                    }
                    OpenPdf(saveFileDialog.FileName);
                    fileName = saveFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                MsgBox.Show($"{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_FAILED_TO_SAVE}:{ex.Message}", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None);
            }

            return fileName;
        }
        /// <summary>
        /// saves App generated PDF data as PDF
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public override Task<string> SavePDF2(string body, string name, bool silent)
        {
            // Silent saves go to the base class with no dialog.
            if (silent)
                return base.SavePDF2(body, name, silent);

            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            // With no owner window nothing is shown and the task completes with "".
            if (this._owner == null)
                tcs.SetResult("");

            this._owner?.Dispatcher.InvokeAsync(() =>
            {
                tcs.SetResult(SavePdfInternal(body, name, tcs));
            });

            return tcs.Task;
        }

        /// <summary>
        /// Async for MVVM friendliness
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public async override Task SavePDF(string body, string name)
        {
            await SavePDF2(body, name, false);
        }

        /// <summary>
        /// Makes sure the HTML has exactly one leading base tag pointing at baseUrl, so relative
        /// links resolve. Only the first existing base, head or html tag is changed.
        /// </summary>
        private static string AddOrReplaceBaseHref(string html, string baseUrl)
        {
            // Encodes the URL so quotes or ampersands cannot break out of the href attribute.
            string encodedUrl = WebUtility.HtmlEncode(baseUrl);
            string baseTag = $"<base href=\"{encodedUrl}\">";
            string resultHtml;

            Regex existingBaseRegex = new Regex(@"<base\b[^>]*>", RegexOptions.IgnoreCase);
            Regex headTagRegex = new Regex(@"<head\b[^>]*>", RegexOptions.IgnoreCase);
            Regex htmlTagRegex = new Regex(@"<html\b[^>]*>", RegexOptions.IgnoreCase);
            Regex doctypeRegex = new Regex(@"^(<!doctype[^>]*>\s*)", RegexOptions.IgnoreCase);

            Match doctypeMatch = doctypeRegex.Match(html);

            if (existingBaseRegex.IsMatch(html))
            {
                // If a base tag already exists, replace it with the new base tag
                resultHtml = existingBaseRegex.Replace(html, baseTag, 1);
            }
            else if (headTagRegex.IsMatch(html))
            {
                // If a head tag exists, insert the base tag right after it
                resultHtml = headTagRegex.Replace(html, match => match.Value + Environment.NewLine + baseTag, 1);
            }
            else if (htmlTagRegex.IsMatch(html))
            {
                // If no head tag but html tag exists, add both head and base tag after html tag
                resultHtml = htmlTagRegex.Replace(html, match => match.Value + Environment.NewLine + "<head>" + baseTag + "</head>", 1);
            }
            else if (doctypeMatch.Success)
            {
                // Keeps the doctype first and puts the head after it, for example "<!DOCTYPE
                // html>\n<head>...</head><p>..".
                string doctype = doctypeMatch.Groups[1].Value;
                string remaining = html.Substring(doctype.Length);
                resultHtml = doctype + "<head>" + baseTag + "</head>" + remaining;
            }
            else
            {
                // No html skeleton present; prepend the head and base tag at the start
                resultHtml = "<head>" + baseTag + "</head>" + html;
            }

            return resultHtml;
        }

        /// <summary>
        /// Loads the HTML and waits for the first moment the browser reports it is not loading.
        /// </summary>
        private static async Task LoadHtmlAndWait(LDChromiumWebBrowser browser, string htmlContent, string baseUrl)
        {
            TaskCompletionSource<bool> pageLoadCompletion = new TaskCompletionSource<bool>();

            // define what to do when the browser state changes
            browser.LoadingStateChanged += (sender, args) =>
            {
                if (!args.IsLoading)
                {
                    pageLoadCompletion.TrySetResult(true);
                }
            };

            var html = AddOrReplaceBaseHref(htmlContent, baseUrl);

            browser.LoadHtml(html, false);
            await pageLoadCompletion.Task; // wait for the page to load
        }

        /// <summary>
        /// Prints the view to a PDF file
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public async override Task PrintViewToPdf(string defaultFileName, ILDWebBrowser browser)
        {
            if (this._owner != null)
            {
                // Runs the whole flow on the owner's UI thread; with no owner nothing happens.
                await _owner.Dispatcher.InvokeAsync(async () =>
                {
                    string savePath = string.Empty;
                    try
                    {
                        SaveFileDialog saveFileDialog;
                        bool? dialogResult;

                        try
                        {
                            saveFileDialog = CreatePdfSaveDialog(defaultFileName);
                            dialogResult = saveFileDialog.ShowDialogSafe(_owner);
                        }
                        catch
                        {
                            saveFileDialog = CreatePdfSaveDialog(defaultFileName, string.Empty);
                            dialogResult = saveFileDialog.ShowDialogSafe(_owner);
                        }

                        if (dialogResult == true)
                        {
                            // Nothing is saved unless both the print browser and the source
                            // browser are Chromium browsers and the script succeeds.
                            if (MainWindow.MainWindowVM.PrintPdfBrowser is LDChromiumWebBrowser printBrowser
                                && browser is LDChromiumWebBrowser browser1)
                            {
                                // when loading embedded HTML need to know where the Style and Script is
                                var r = await browser1.EvaluateScriptAsync(JScriptConstants.FindIFrameScript.FindPrintIFrame);
                                if (r.Success)
                                {
                                    ExpandoObject obj = (ExpandoObject)r.Result;
                                    FindIFrameResponse res = new FindIFrameResponse(obj);

                                    // if embedded will be null, e.g. html from disk
                                    string url = string.IsNullOrEmpty(res.baseUrl) ? "about:blank" : new Uri(res.baseUrl) is Uri result ? $"{result.Scheme}://{result.Host}:{result.Port}/" : "";

                                    await LoadHtmlAndWait(printBrowser, res.html, url);

                                    savePath = saveFileDialog.FileName;
                                    await printBrowser.PrintToPdfAsync(savePath);

                                    OpenPdf(savePath);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgBox.Show($"{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_FAILED_TO_SAVE}:{ex.Message}", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None);
                    }
                });
            }
        }

        /// <summary>
        /// A null defaultDir means use the stored folder; an empty string skips it. An invalid or
        /// missing folder falls back to the default path, which is created if needed.
        /// </summary>
        private SaveFileDialog CreatePdfSaveDialog(string defaultFileName, string defaultDir = null)
        {
            SaveFileDialog saveFileDialog;
            try
            {
                string dir = defaultDir ?? App.Options.GetPath("Options", _directoryKey, "");

                // Check if the specified directory exists
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                {
                    dir = App.DefAudCalFilePath;
                }

                // if path is still not exist, create it
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                    saveFileDialog = new SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",   // This may be dependant on language settings though
                    FileName = defaultFileName,
                    DefaultExt = "*.pdf",
                    AddExtension = true,
                    OverwritePrompt = true,
                    InitialDirectory = dir
                };
            }
            catch (Exception)
            {
                // If resolving or creating the folder fails, the dialog is built with no start
                // folder.
                saveFileDialog = new SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",   // This may be dependant on language settings though
                    FileName = defaultFileName,
                    DefaultExt = "*.pdf",
                    AddExtension = true,
                    OverwritePrompt = true,
                };
            }

            return saveFileDialog;
        }

        private void OpenPdf(string filePath)
        {
            // Opens the file unless the preference is stored and set to Off; a missing preference
            // counts as on.
            if (!_options.TryGet<AutoOpenFile>("Options", "OpenPdfPreference", out var openPreference) || openPreference != AutoOpenFile.Never)
            {
                if (openPreference == AutoOpenFile.Prompt)
                {
                    // Any answer but Yes leaves the file closed.
                    if (SDK.LDDialogServiceStd.ViewModels.MessageDialogViewModel.Show(string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OpenFileNow, Path.GetFileName(filePath)),
                        button:SDK.LDDialogServiceStd.LDMessageBoxButton.YesNo) != SDK.LDDialogServiceStd.LDMessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
            }
        }       
    }
}
