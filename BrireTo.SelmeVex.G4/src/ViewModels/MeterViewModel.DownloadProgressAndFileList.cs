/*
 * Manages a meter's data files from the view model: it reports download and translation progress,
 * offers to delete files after a download, fetches and parses the meter's file list, filters the
 * status list by meter model, and captures the meter screen. A listing is a chain started by
 * GetDataFileListing. StartBuildingFileList asks the meter to build the list, CheckIfFileListReady
 * polls until it is ready, and GetFileList fetches one page and passes it to ParseFileListings.
 * Each stage receives the previous stage's error flag and does nothing once it is set. The flags
 * _inGettingListing, IsQueryingFileList and SuspendStatus are raised at the start and reset by
 * CleanUpDataFileListing on the paths that end the chain. Most property changes are posted to the
 * UI thread through _dispatcherHelper rather than set directly.
 */
using CommunityToolkit.Mvvm.Input;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SelmeVex.G4.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BrireTo.SDK.LDViewModelsStd.Interface;
using System.Windows;
using BrireTo.SDK.LorvaDex.Interface;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        /// <summary>
        /// Mode given to files whose extension is ld7; ParseFileListings lists such files whatever
        /// mode the meter is in.
        /// </summary>
        private const InstrumentMode DosimeterMode = (InstrumentMode)200;

        #region Public Methods

        /// <summary>
        /// Resets the overall bar and sets both labels for a run of numFilesToDownload files, with
        /// the single-file label starting at file 1 and an empty file name. Each assignment is
        /// posted to the UI thread on its own.
        /// </summary>
        public void InitializeProgressBars(int numFilesToDownload)
        {
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                ProgressAllFiles = 0.0;
            });

            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                AllFilesProgressBarLabel = string.Format(Lang.Get("GIDS_DL_PROGRESS_ALL_FILES"), numFilesToDownload);
            });

            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                SingleFileProgressBarLabel = string.Format(Lang.Get("GIDS_DOWNLOADING_FILE_X_OF_Y"), "", 1, numFilesToDownload);
            });
        }

        /// <summary>
        /// Sets the overall bar as a percentage, so 512 of 2048 gives 25.0. The division is done in
        /// double, so a totalToDownload of zero gives infinity or NaN rather than an exception.
        /// </summary>
        public void UpdateTotalFilesProgressBar(uint downloadedSoFar, long totalToDownload)
        {
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                ProgressAllFiles = ((double)downloadedSoFar / totalToDownload) * 100;
            });
        }

        /// <summary>
        /// Shows the completed label and a full bar, posts a DoEvents call to the UI thread, then
        /// blocks the calling thread for one second before returning.
        /// </summary>
        public void FinalizeProgressBars()
        {
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                AllFilesProgressBarLabel = string.Format(Resources.GIDS_COMPLETED_DOWNLOADING_SELECTED_FILES);
            });

            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                ProgressAllFiles = 100.0;
            });
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                MessagePump.DoEvents();
            });
            Thread.Sleep(1000);
        }

        /// <summary>
        /// fileCnt is treated as one-based, and the bar shows the share of files finished before
        /// this one. File 3 of 4 gives (2 / 4) * 100 = 50, and file 1 gives 0. The result is
        /// truncated to int before it is stored.
        /// </summary>
        public void UpdateTranslateProgressBar(string fileName, int fileCnt, int numFilesToTranslate)
        {
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                AllFilesProgressBarLabel = string.Format(Resources.GIDS_TRANSLATING_DOWNLOADED_FILES, fileCnt, numFilesToTranslate);
            });

            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                SingleFileProgressBarLabel = string.Format(Resources.GIDS_TRANSLATING_FILE);
            });

            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                ProgressAllFiles = (int)(((float)(fileCnt - 1) / numFilesToTranslate) * 100);
            });
        }

        /// <summary>
        /// After a download, turns each file whose DownloadSucceeded is true into a delete
        /// candidate and lists it in the prompt text, below prependedMsg when one is given. The
        /// prompt appears only when the PromptToDeleteFiles option reads "true" in any letter case
        /// and IsHVM100 is false. Otherwise the files keep MarkedForDelete set and no delete is
        /// sent.
        /// </summary>
        public void CheckFileDownloadSuccess(string prependedMsg = "")
        {
            MessageBoxResult result;
            bool success = true;
            bool allGood = true;
            var msg = Lang.Get("GIDS_DELETE_SUCCESSFULLY_DOWNLOADED_FILES", App.DefFilesPath);
            msg += Environment.NewLine;

            if (!string.IsNullOrEmpty(prependedMsg))
            {
                msg = prependedMsg + Environment.NewLine + msg;
            }

            if (MeasDataFileList != null)
            {
                // Each succeeded file has both success flags cleared and is moved from download
                // marking to delete marking. Finding any such file sets allGood to false, which is
                // what allows the prompt.
                foreach (var file in MeasDataFileList?.Where(file => file.DownloadSucceeded == true))
                {
                    file.DownloadSucceeded = false;
                    file.TranslateSucceeded = false;
                    file.MarkedForDelete = true;
                    file.MarkedForDownload = false;
                    msg += Environment.NewLine + "   " + file.FileName + "." + file.Extension;
                    allGood = false;
                }
            }
            msg += Environment.NewLine;
            if (!allGood)
            {
                result = MessageBoxResult.No;
                if (App.Options.Get<string>("Options", "PromptToDeleteFiles", "false").ToLower() == "true" && !IsHVM100)
                {
                    // The dialog and the deletes run inside an async lambda posted to the UI
                    // thread. This method does not await that work, so it can return before the
                    // answer is given or the meter replies.
                    _dispatcherHelper.CheckBeginInvokeOnUi(async () =>
                    {
                        result = MsgBox.Show(msg, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_HDR_DELETE_FILES, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, 0, BrireTo.SDK.LDDialogServiceStd.DontShowList.None);
                        if (result == MessageBoxResult.Yes)
                        {
                            RefreshFileListPending = true;
                            foreach (var file in MeasDataFileList?.Where(file => file.MarkedForDelete == true))
                            {
                                try
                                {
                                    // The suffix comes from the file's mode: one letter for Slm,
                                    // Fft, RT60 and AudCal, the file's own extension for Hvm, and
                                    // nothing for any other mode. For example, an Fft file named
                                    // M001 is sent as filename=M001.f.
                                    string modeExt = string.Empty;
                                    switch (file.Mode)
                                    {
                                        case InstrumentMode.Slm:
                                            modeExt = ".s";
                                            break;
                                        case InstrumentMode.Fft:
                                            modeExt = ".f";
                                            break;
                                        case InstrumentMode.RT60:
                                            modeExt = ".r";
                                            break;
                                        case InstrumentMode.AudCal:
                                            modeExt = ".a";
                                            break;
                                        case InstrumentMode.Hvm:
                                            modeExt = "." + file.Extension;
                                            break;
                                    }
                                    // This uses the deleteDataFile query rather than the filecmd
                                    // query of DeleteFile, so no index or storage flag is sent.
                                    var query = $"/sdk?func=deleteDataFile&filename={file.FileName}{modeExt}";
                                    var response = await Model.SendCommandAsync(query, "Success");
                                    success = response.Success;
                                }
                                catch (Exception e)
                                {
                                    success = false;
                                }
                            }

                            if (!success)
                            {
                                MsgBox.Show(Resources.GIDS_SOME_OR_ALL_FILES_NOT_DELETED, Resources.GIDS_WARNING);
                            }

                            // Runs after the loop, so the list is reloaded once whatever the
                            // outcome for each file.
                            RefreshDataFileList();
                        }
                        else
                        {
                            // On any answer other than Yes, the delete marks set above are cleared
                            // again.
                            foreach (var file in MeasDataFileList?.Where(file => file.MarkedForDelete == true))
                            {
                                file.MarkedForDelete = false;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Deletes one file through the filecmd query. It names the file with its mode suffix,
        /// sends fs as 1 when OnUSB is true and 0 otherwise, and passes the file's index. Unlike
        /// the suffix table in CheckFileDownloadSuccess, Dosi files also get their own extension
        /// here.
        /// </summary>
        async Task DeleteFile(DataFileInfo file)
        {
           
            var modeExt = string.Empty;
            switch (file.Mode)
            {
                case InstrumentMode.Slm:
                    modeExt = ".s";
                    break;
                case InstrumentMode.Fft:
                    modeExt = ".f";
                    break;
                case InstrumentMode.RT60:
                    modeExt = ".r";
                    break;
                case InstrumentMode.AudCal:
                    modeExt = ".a";
                    break;
                case InstrumentMode.Hvm:
                    modeExt = "." + file.Extension;
                    break;
                case InstrumentMode.Dosi:
                    modeExt = "." + file.Extension;
                    break;
            }

            var query = $"/sdk?func=filecmd&fn={file.FileName}{modeExt}&fs={(file.OnUSB == true ? 1 : 0)}&cmd=3&index={file.Index}";
            var response = await Model.SendCommandAsync(query, "Success");

            // A failure is either a failed send or a reply whose Result text lacks "Success". Both
            // show the same message, and nothing is thrown or returned to the caller.
            if (response.Success == false || !response.Json["Result"].ToString().Contains("Success"))
            {
                MsgBox.Show(Resources.GIDS_FAILED_TO_DELETE_DOWNLOADED_FILE);
            }
        }
        async Task DeleteAllDataFiles()
        {
            // Removes every data file in a single query, with the same failure check and message
            // as DeleteFile.
            var query = $"/sdk?func=deleteAllDataFiles";
            var response = await Model.SendCommandAsync(query, "Success");

            if (response.Success == false || !response.Json["Result"].ToString().Contains("Success"))
            {
                MsgBox.Show(Resources.GIDS_FAILED_TO_DELETE_DOWNLOADED_FILE);
            }
        }


        /// <summary>
        /// Rebuilds list from MainWindow.MasterStatusObjectList, keeping the master order and
        /// dropping items the connected model does not show. A null list is ignored. An exception
        /// during the copy is swallowed and leaves the items added so far.
        /// </summary>
        public void LoadStatusList(ObservableCollection<SlmStatusItem> list, StatusType size)
        {
            if (list != null)
            {
                list.Clear();
                try
                {
                    foreach (var item in MainWindow.MasterStatusObjectList.StatusComponentList)
                    {
                        // The model checks are tried in this order and the first match decides,
                        // while any other model keeps every item. On 831, LxT and LxTse the only
                        // item dropped is INT_ET_FW_VER, and only when ConnectionType is not
                        // IntEt.
                        if (Model.Is831 || Model.IsLxT || Model.IsLxTse)
                        {
                            if (ConnectionType != ConnectionType.IntEt && item.ItemID == SlmStatusItem.ID.INT_ET_FW_VER)
                            {
                                continue;
                            }
                        }
                        else if (Model.IsHvm)
                        {
                            // HVM models drop the INT_ET firmware, preamp and USB voltage items,
                            // and drop EXT_VOLTAGE only when Model.IsHvm200 is true.
                            if (item.ItemID == SlmStatusItem.ID.INT_ET_FW_VER ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_SERNUM ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE ||
                                   item.ItemID == SlmStatusItem.ID.USB_VOLTAGE ||
                                   (item.ItemID == SlmStatusItem.ID.EXT_VOLTAGE && Model.IsHvm200))
                            {
                                continue;
                            }
                        }
                        else if (Model.IsSpartan)
                        {
                            // Spartan drops the same items as HVM, plus EXT_VOLTAGE in every case,
                            // INST_TIME_ZONE and OPS_MODE.
                            if (item.ItemID == SlmStatusItem.ID.INT_ET_FW_VER ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_SERNUM ||
                                   item.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE ||
                                   item.ItemID == SlmStatusItem.ID.USB_VOLTAGE ||
                                   item.ItemID == SlmStatusItem.ID.EXT_VOLTAGE ||
                                   item.ItemID == SlmStatusItem.ID.INST_TIME_ZONE ||
                                   item.ItemID == SlmStatusItem.ID.OPS_MODE
                                 
                                )
                            {
                                continue;
                            }
                        }
                        list.Add(item);
                    }
                }
                catch (Exception e)
                {
                    var msg = e.Message;
                }
            }
        }

        /// <summary>
        /// Copies a regionSize block of the screen into a new bitmap of the same size, placing it
        /// at (destX, destY) inside the bitmap. The caller owns the returned bitmap.
        /// </summary>
        private Bitmap CaptureScreen(int sourceX, int sourceY, int destX, int destY, System.Drawing.Size regionSize)
        {
            Bitmap screen = new Bitmap(regionSize.Width, regionSize.Height);
            Graphics g = Graphics.FromImage(screen);
            g.CopyFromScreen(sourceX + 4, sourceY, destX, destY, regionSize); // Skip the window border of about 4 pixels.
            return screen;
        }

        /// <summary>
        /// Puts the current capture on the clipboard under the "Bitmap" format. A null capture
        /// leaves the clipboard unchanged, and any exception is shown in a message box and logged.
        /// </summary>
        public void OnScreenGrabberCopyCommand()
        {
            try
            {
                Bitmap screen = GetScreenCapture();
                if (screen != null)
                {
                    System.Windows.Clipboard.SetData("Bitmap", screen);
                }
            }
            catch (Exception ex)
            {
                MsgBox.Show("Error trying to get image from meter.");
                _logGeneral.Error(ex, LogLevel.Info);
            }
        }

        /// <summary>
        /// 831A and LxT meters supply the image themselves, fetched from IpAddress and Port with
        /// the connection's session cookie. For every other model the on-screen area of
        /// vmScreengrabberWebView is copied instead, so the result depends on what is drawn there.
        /// </summary>
        public Bitmap GetScreenCapture()
        {
            Bitmap image = null;
            if (Model.Is831A || Model.IsLxT)
            {
                image = ImageCrop.GetSGImage(IpAddress, Port, Model.Connection.SessionCookie.ToString());
            }
            else
            {
                // PointToScreen gives the view's top-left corner in screen coordinates, and
                // ActualWidth and ActualHeight are truncated to int for the region size.
                var borderPoint = vmScreengrabberWebView.PointToScreen(new System.Windows.Point(0, 0));
                var screenSize = new System.Drawing.Size(
                                        (int)vmScreengrabberWebView.ActualWidth,
                                        (int)vmScreengrabberWebView.ActualHeight);
                image = CaptureScreen((int)borderPoint.X, (int)borderPoint.Y, 0, 0, screenSize);
            }

            return image;
        }

        /// <summary>
        /// Asks for a .bmp destination, starting in the user's Pictures folder; a cancelled dialog
        /// does nothing.
        /// </summary>
        public void OnScreenGrabberSaveCommand()
        {
            var fileDialog = new SaveFileDialog
            {
                AddExtension = true,
                Filter = "Bitmap (*.bmp)|*.bmp",
                InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };

            if (fileDialog.ShowDialogSafe() == true)
            {
                try
                {
                    var dest = "ScreenGrabber.bmp";
                    string modelNameInDigitised = null;
                    dest = fileDialog.FileName;
                    Doze.Delay(500);
                    // A null capture makes this Save call throw, and the catch below reports it
                    // like any other save failure.
                    GetScreenCapture().Save(dest);
                    ConsoleHelper.WriteLine("Successfully saved the screen capture File \"{0}\" from \"{1}\"",
                        dest, modelNameInDigitised);
                }
                catch (Exception ex)
                {
                    MsgBox.Show("Failed to save screen to file.");
                    _logGeneral.Error(ex, LogLevel.Info);
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Ends a listing run on the UI thread. It re-enables the data manager buttons, turns a
        /// Store button state into Stop, and clears the listing flags. If _timeSyncRequested is
        /// set, it clears that request and calls SetMeterTime.
        /// </summary>
        private void CleanUpDataFileListing()
        {
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                EnableDataMgrButtons = true;
                if (meterOperationState == StateButtons.Store)
                {
                    meterOperationState = StateButtons.Stop;
                }

                SuspendStatus = false;
                RefreshFileListPending = false;
                _inGettingListing = false;
                IsQueryingFileList = false;

                if (_timeSyncRequested)
                {
                    _timeSyncRequested = false;
                    SetMeterTime();
                }
            });
        }

        /// <summary>
        /// Starts a listing only when IsHVM is true, no listing is in progress and no upgrade is
        /// running; otherwise the call returns at once. _inGettingListing is set before the first
        /// await, which keeps a second call on the same thread from starting a parallel run.
        /// </summary>
        private async Task GetDataFileListing()
        {
            if (IsHVM && !_inGettingListing && !_upgrading)
            {
                if (!SuspendStatus)
                {
                    SuspendStatus = true;
                }
                _inGettingListing = true;
                IsQueryingFileList = true;

                try
                {
                    // Each stage returns true on error and receives the previous result, so after
                    // a failure the later stages skip their work. GetFileList still runs
                    // CleanUpDataFileListing in that case.
                    bool err = await StartBuildingFileList();
                    err = await CheckIfFileListReady(err);
                    err = await GetFileList(err);
                }
                catch (Exception ex)
                {
                    // An exception from any stage is written to the console, and the listing flags
                    // are reset so a later call can start again.
                    Console.WriteLine(ex.Message + ex.StackTrace);
                    CleanUpDataFileListing();
                }
            }
        }

        /// <summary>
        /// This was added to send a JSON query to query a list of all the data files on the meter
        /// Then the state machine will transition to parsing the list of Json files to extract the list
        /// </summary>
        public static async Task<bool> StartBuildingFileList(IMeterModel model)
        {
            // dpath is 2 for an 831C and 0 for every other model. The return value is inverted so
            // that true means the request failed, matching the error flags passed along the chain.
            int filePath = 0;
            if (model.Is831C)
            {
                filePath = 2;
            }

            var response = await model.SendCommandAsync($"/sdk?func=startfilelistbuild&dpath={filePath}", "Success");

            return !response.Success;
        }

        private Task<bool> StartBuildingFileList()
        {
            return StartBuildingFileList(Model);
        }

        /// <summary>
        /// Checks Json return from startfilelistbuild to see if query completed successfully.
        /// </summary>
        public static async Task<bool> CheckIfFileListReady(IMeterModel model, bool prevTaskErred)
        {
            // An earlier error skips polling and is passed straight through.
            bool err = prevTaskErred;

            if (!err)
            {
                // Each poll that is not finished takes 1000 from this budget and waits a second,
                // so the first prompt comes after about 30 such polls. Yes adds a budget of
                // 120000, about two more minutes. No ends the loop with the budget at zero, which
                // sets err.
                int timeout = 30000; //  Time in milliseconds until we complain that it is taking us too long to transfer files.
                JObject progress = null;
                bool done = false;
                while ((!done) && (timeout > 0))
                {
                    // A closed interface stops polling at once and leaves err as it was.
                    if (false == model.InterfaceOpen)
                        break;

                    var response = await model.SendCommandAsync($"/sdk?func=queryfileliststatus", "Success");
                    if (response.Success == true)
                    {
                        progress = response.Json as JObject;
                    }
                    else
                    {
                        progress = null;
                    }

                    // The list is ready only when the reply parses as a JObject holding
                    // Progress.ReturnValue equal to the string compared here. A failed send, a
                    // missing key or any other value counts as not ready.
                    if ((null != progress) && (null != progress["Progress"]) && (null != progress["Progress"]["ReturnValue"]) && (((string)progress["Progress"]["ReturnValue"]) == "2468"))
                    {
                        done = true;
                    }
                    else
                    {
                        timeout -= 1000;
                        if (timeout == 0)
                        {
                            var result = MsgBox.Show(Resources.GIDS_ObtainingFileListTakingTooLong, Resources.GIDS_ObtainingFileListTitle, MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.Yes)
                            {
                                timeout = 120000; // Two minutes
                            }
                        }

                        await Task.Delay(1000);
                    }
                }

                if (timeout == 0)
                {
                    err = true;
                }

                await Task.Delay(200);
            }

            return err;
        }

        private Task<bool> CheckIfFileListReady(bool prevTaskErred)
        {
            return CheckIfFileListReady(Model, prevTaskErred);
        }

        /// <summary>
        /// Fetches one page of the list and replaces MeasDataFileList with it. On error it shows a
        /// message unless IsClosing is set and resets the listing flags. When mHLDProcess is set it
        /// then throws instead of returning true.
        /// </summary>
        private async Task<bool> GetFileList(bool prevTaskErred)
        {
            JObject fileList = null;
            bool err = prevTaskErred;

            if (!err)
            {
                // This request is actually a 'page' request.
                long start = previousFileCount - (_currentPageNum * FileListPageSize);
                // Pages count back from previousFileCount. With 250 files and a page size of 100,
                // page 2 asks for start 50 and count 100. Page 3 gives start -50, so count becomes
                // 100 + (-50) = 50 and start is clamped to 0.
                long count = (long)(start < 0 ? FileListPageSize + start : FileListPageSize);
                start = Math.Max(0, start);

                var response = await Model.SendCommandAsync($"/sdk?func=getDataFileList&sindex={start}&count={count}", "DataFiles");
                err = !response.Success;
                if (response.Success)
                {
                    fileList = response.Json as JObject;
                }

                if (!err && (null != fileList) && null != fileList["DataFiles"])
                {
                    try
                    {
                        // The clear is awaited on the UI thread before parsing begins, so it runs
                        // before any entry from this page is added.
                        await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                        {
                            MeasDataFileList?.Clear();
                        });
                        ParseFileListings(fileList);
                    }
                    catch (Exception)
                    {
                        err = true;
                    }
                    finally
                    {
                        // The listing flags are reset here whether parsing succeeded or threw.
                        _inGettingListing = false;
                        IsQueryingFileList = false;
                    }
                }
                else
                {
                    err = true;
                }

                if (err == true)
                {
                    if (IsClosing == false)
                    {
                        MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_READ_FILE_LIST_ERROR, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INFO);
                    }
                    CleanUpDataFileListing();
                    if (null != mHLDProcess)
                    {
                        // When the reply held no usable JObject, fileList is null and the message
                        // ends without a Result value.
                        throw new Exception("Error getting file list: " + fileList?["Result"]);
                    }
                    else
                    {
                        return err;
                    }
                }

                await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                {
                    // Orders the entries by each file's DateTime value, with true passed as Sort's
                    // second argument.
                    MeasDataFileList?.Sort<DataFileInfo, ulong>((f1) =>
                    {
                        return f1.DateTime;
                    }, true);
                });
            }

            // Reached on success and when an earlier stage had already failed. Both paths reset
            // the flags here and return the error flag.
            CleanUpDataFileListing();
            return err;
        }

        /// <summary>
        /// Builds one DataFileInfo for each entry in DataFiles from its name, index, size,
        /// startTime and optional location. The name is split on dots: "M01.s" gives name M01 and
        /// extension s, and "M01.x.hvm2" gives name M01.x and extension hvm2. A name with no dot,
        /// or with three or more dots, keeps only the first part and gets no extension.
        /// </summary>
        private void ParseFileListings(JObject fileList)
        {
            foreach (JToken fileInfo in fileList["DataFiles"])
            {
                BitmapImage fileImage = _sLMicon;
                InstrumentMode mode = (Model as IMeter)!.MeterType == MeterType.Spartan
                ? BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Dosi
                : BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Slm;
                string fileName = "";
                string modeExt = "";
                int fileIndex = 0;
                uint fileSize = 0;
                ulong fileTime = 0;
                PathType location = PathType.Internal; // Until server tells us other wise we will assume it is local.

                var splitStrings = fileInfo["name"].ToString().Split('.');
                if (splitStrings.Length > 0)
                {
                    switch (splitStrings.Length)
                    {
                        case 2:
                            {
                                fileName = splitStrings[0];
                                modeExt = splitStrings[1];
                                break;
                            }

                        case 3:
                            {
                                fileName = splitStrings[0] + "." + splitStrings[1];
                                modeExt = splitStrings[2];
                                break;
                            }

                        default:
                            {
                                fileName = splitStrings[0];
                                modeExt = "";
                                break;
                            }
                    }
                }

                // The extension, ignoring case, sets the icon and mode. hvm1, hvm2 and raw all map
                // to Hvm with different icons, and an unrecognized or empty extension gets the
                // error icon and Unknown.
                switch (modeExt.ToLower())
                {
                    case "s":
                        fileImage = _sLMicon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Slm;
                        break;

                    case "r":
                        fileImage = _rt60Icon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.RT60;
                        break;

                    case "f":
                        fileImage = _fftIcon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Fft;
                        break;

                    case "a":
                        fileImage = _audCalIcon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.AudCal;
                        break;

                    case "hvm2":
                    case "hvm1":
                        fileImage = _hvmIcon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Hvm;
                        break;

                    case "raw":
                        fileImage = _rawIcon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Hvm;
                        break;

                    case "ld7":
                        fileImage = _dosiIcon;
                        mode = DosimeterMode;
                        break;

                    default:
                        fileImage = _errIcon;
                        mode = BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Unknown;
                        break;
                }

                // These casts throw if a key is missing or not numeric, and the exception reaches
                // the catch in GetFileList, which treats the page as failed.
                fileIndex = (int)fileInfo["index"];
                fileSize = (uint)fileInfo["size"];
                fileTime = (ulong)fileInfo["startTime"];
                if ((JToken)fileInfo["location"] != null)
                {
                    // location is read as an integer and cast to PathType; without the key the
                    // file stays Internal.
                    location = (PathType)(int)fileInfo["location"];
                }

                ConsoleHelper.WriteLine("File: [{0}], Index: [{1}], Size: [{2}], DateTime: [{3}]", fileName, fileIndex, fileSize, fileTime);
                // A file is listed when ShowFilesForAllModes is set, when its mode matches the
                // meter's current Slm, Fft or RT60 mode, or in every case for Hvm and dosimeter
                // files. AudCal and Unknown files appear only with ShowFilesForAllModes.
                if (MainWindowViewModel.ShowFilesForAllModes ||
                    MeterInstrumentMode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Slm &&
                    mode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Slm ||
                    MeterInstrumentMode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Fft &&
                    mode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Fft ||
                    MeterInstrumentMode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.RT60 &&
                    mode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.RT60 ||
                    mode == BrireTo.SDK.LorvaDex.Legacy.InstrumentMode.Hvm ||
                    mode == DosimeterMode
                   )
                {
                    // The locals are declared inside the loop, so each posted lambda captures the
                    // values of its own entry.
                    _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                    {
                        DataFileInfo file = new DataFileInfo(fileIndex, fileImage, fileName, fileSize, fileTime, mode, modeExt, location);
                        MeasDataFileList?.Add(file);
                    });
                }
            }
        }

        #endregion Private Methods
    }
}
