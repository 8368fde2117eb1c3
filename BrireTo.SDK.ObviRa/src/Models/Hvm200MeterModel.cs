/*
 * Drives a meter over HTTP "/sdk" query URLs: it sends key and mode commands, uploads firmware or
 * option files in CRC-checked chunks, pages through the meter's data file list, and downloads
 * files so they resume after bytes already written. The constructor starts an async initialization
 * that first awaits the base model's initialization, and FactoryCreateAsync hands out the instance
 * only once that has finished. FileList is filled by GetDataFileList, and StartFileDownload and
 * DownloadFile look files up in it, so a list fetch has to happen before a download can start.
 * Upload progress flows from the file stream's read events through OnNotifyRead to the base
 * progress event, and indicator flags arrive through JSON property extraction.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;



namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// Meter model that adds two indicator flag words, chunked file upload and paged file listing
    /// and download on top of the shared meter base class.
    /// </summary>
    public class Hvm200MeterModel : HvmMeterModelBase, IHvm200MeterModel
    {
        /// <summary>
        /// Task started in the constructor and exposed through Initialization, so callers can await
        /// the full async setup.
        /// </summary>
        private Task? _initialization;
        private uint _indicatorFlags;
        private uint _indicator2Flags;
        private CompositeDisposable? _disposables;
        private int _activatedCount = 0;

        /// <summary>
        /// Builds the file-list page request URLs that GetFileList sends for each page.
        /// </summary>
        private FileManagerHelperBase _fmHelper = new FileManagerHelperBase();
        /// <summary>
        /// Pause in milliseconds after each command; RunAsync waits twice this, 300 ms.
        /// </summary>
        private readonly int _cmdDelay = 150;
        /// <summary>
        /// Number of files in FileList at the last fetch, compared against the meter's FileCount to
        /// decide whether to fetch again; set to -1 when a fetch left FileList null.
        /// </summary>
        private int _oldFileCount;
        /// <summary>
        /// Set while a list fetch is running, so a second GetDataFileList call returns the current
        /// list instead of starting another fetch.
        /// </summary>
        private bool _inGettingListing;
        private bool _isDisposed;

        #region Async Support

        /// <summary>
        /// Init/Async Initialization bit to support async ctor
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="logProvider"></param>
        /// <returns></returns>
        public static Task<IHvm200MeterModel> FactoryCreateAsync(ILDConnection conn, ILogProvider logProvider)
        {
            // The constructor already starts initialization, so the returned task completes with
            // this instance only after base initialization has finished.
            var self = new Hvm200MeterModel(conn, logProvider);
            return self.FactoryInitializeAsync();
        }

        private async Task<IHvm200MeterModel> FactoryInitializeAsync()
        {
            await Initialization;

            return this;
        }

        public override Task? Initialization => _initialization;

        private async Task InitializeAsync()
        {
            await base.Initialization;
            // The activation hook is registered only after base initialization completes, so
            // activation work cannot run against a half-initialized base.
            this.WhenActivated(async d => await OnActivated(d));
        }

        #endregion
        public Hvm200MeterModel(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
        {
            _disposables = new CompositeDisposable();
            // _disposables is created before initialization starts, so it exists for Dispose even
            // if initialization is still pending.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Adds an empty disposable to the activation's CompositeDisposable; any exception is
        /// caught and only formatted, so activation never fails from here.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                Disposable.Create(() =>
                {
                }).DisposeWith(d); 
            }
            catch (Exception ex)
            {
                var tmp = ex.ToFullExceptionString();
            }
            return Task.CompletedTask;
        }

        public uint IndicatorFlags
        {
            get => _indicatorFlags;
            set
            {
                // RaiseAndSetIfChanged raises a property change notification only when the new
                // value differs from the stored one.
                this.RaiseAndSetIfChanged(ref _indicatorFlags, value);
            }
        }

        public uint Indicator2Flags
        {
            get => _indicator2Flags;
            set
            {
                this.RaiseAndSetIfChanged(ref _indicator2Flags, value);
            }
        }

        /// <summary>
        /// Null until the first list fetch; GetDataFileList replaces it as a whole, and the
        /// download methods search it by name and storage.
        /// </summary>
        public JArray? FileList { get; private set; }

        #region Sdk APIs

        /// <summary>
        /// Get data for our named property, typically called from UpdateMeterProperties by
        /// way of a Rest callback
        /// </summary>
        /// <param name="pair">JProperty pair</param>
        /// <seealso cref="UpdateMeterProperties(object?)"/>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken?> pair)
        {
            try
            {
                // Null JSON tokens are skipped, so the flags keep their previous values; keys are
                // lower-cased, so "Indicators" and "indicators" both match. A token that cannot be
                // cast to uint throws and is swallowed by the catch below.
                if (pair.Value?.Type != JTokenType.Null)
                {
                    switch (pair.Key.ToLower())
                    {
                        case "indicators": IndicatorFlags = (uint)pair.Value!; break;
                        case "indicators2": Indicator2Flags = (uint)pair.Value!; break;

                        // Let the older base-class handle it
                        default: await base.ExtractJsonProperty(pair); break;
                    }
                }
            }
            catch (Exception ex)
            {
                var tmp = ex.ToFullExceptionString();
            }
        }

        public override async Task<JsonResponse> RunAsync()
        {
            // Starts a measurement through sendCommand with the MeasureHoriz code, then waits 2 ×
            // 150 = 300 ms before returning the meter's response.
            var url = $"/sdk?func=sendCommand&id={(int)LDKeyCodes.MeasureHoriz}";
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay * 2);
            return ret;
        }

        public override async Task<JsonResponse> PauseAsync()
        {
            // Pause and Store go through sendKeyCommand, while the other commands use sendCommand.
            var url = $"/sdk?func=sendKeyCommand&id={(int)LDKeyCodes.Pause}";
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay);
            return ret;
        }

        public override async Task<JsonResponse> StopAsync()
        {
            var url = $"/sdk?func=sendCommand&id={(int)LDKeyCodes.Standby}";
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay);
            return ret;
        }

        public override async Task<JsonResponse> StoreAsync()
        {
            var url = $"/sdk?func=sendKeyCommand&id={(int)LDKeyCodes.Store}";
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay);
            return ret;
        }

        public override async Task<JsonResponse> ResetAsync()
        {
            var url = $"/sdk?func=sendCommand&id={(int)LDKeyCodes.Reset}";
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay);
            return ret;
        }

        public override async Task<JsonResponse> RestoreAsync()
        {
            var url = $"/sdk?func=sendCommand&id={(int)LDKeyCodes.Restore}";
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay);
            return ret;
        }

        public override async Task<JsonResponse> FormatAsync()
        {
            // Firmware 4.5.2R0 or newer gets the Format2 code and older firmware gets Format; for
            // example "4.6.0R0" compares Greater and so sends Format2.
            var newFwCheck = FirmwareVersion.Compare("4.5.2R0");
            var code = (newFwCheck == VerCompare.Greater ||
                         newFwCheck == VerCompare.Same) ?
                        $"{(int)LDKeyCodes.Format2}" : $"{(int)LDKeyCodes.Format}";
            var url = "/sdk?func=sendCommand&id=" + code;
            var ret = await SendCommandAsync(url, "Success");
            await Task.Delay(_cmdDelay);
            return ret;
        }

        /// <summary>
        /// Convenience overload that uploads without a way to cancel.
        /// </summary>
        public Task<JsonResponse> UpdateMeterAsync(string filePath, UpdateFileType uft) => UpdateMeterAsync(filePath, uft, CancellationToken.None);

        public async Task<JsonResponse> UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            JsonResponse ret = new JsonResponse();
            // Stays empty for update types other than the two HVM200 ones, so the upload is then
            // started with an empty type value.
            string fileType = String.Empty;
            try
            {
                var fi = new FileInfo(filePath);
                var fileName = Path.GetFileName(filePath);
                // Cleared at the start of every update and set to true again by either failure
                // path below.
                CancelUpdate = false;

                switch (uft)
                {

                    case UpdateFileType.Hvm200Firmware:
                        fileType = "fw";
                        break;
                    case UpdateFileType.Hvm200Options:
                        fileType = "op";
                        break;
                }

                // NotifyingFileStream raises NotifyRead as the upload reads the file, and
                // OnNotifyRead turns that into progress events; the handler is detached once the
                // upload returns.
                using var fs = new NotifyingFileStream(filePath, FileMode.Open, FileAccess.Read);
                {
                    fs.NotifyRead += OnNotifyRead;

                    ret = await UploadFile(fs, fileType, token).ConfigureAwait(false);

                    fs.NotifyRead -= OnNotifyRead;
                }
            }
            catch (OperationCanceledException ex)
            {
                // On cancellation the meter is told to end the upload with "cancel" and the result
                // carries the cancel-by-user error; any other exception sends "abort" and a
                // general error instead.
                using var jObj = await EndUploadAsync("cancel");
                var exMsg = ex.ToFullExceptionString();
                var msg = Environment.NewLine + "UpdateMeterAsync(): Upload cancelled by user." + Environment.NewLine + "Ex: " + exMsg;
                ret.Success = false;
                ret.Error = LDError.IoErrorCancelByUser;
                ret.ErrorMsg += msg;
                CancelUpdate = true;
            }
            catch (Exception ex)
            {
                using var jObj = await EndUploadAsync("abort");
                var exMsg = ex.ToFullExceptionString();
                var msg = Environment.NewLine + "UpdateMeterAsync(): threw exception:" + Environment.NewLine + "Ex: " + exMsg;
                ret.Success = false;
                ret.Error = LDError.General;
                ret.ErrorMsg += msg;
                CancelUpdate = true;
            }

            return ret;
        }

        /// <summary>
        /// Upload protocol: startupload announces the total size, the type and CRC use, then
        /// uploadchunk sends the file in numbered chunks starting at 1. Each chunk carries its size
        /// and the running CRC32 over every byte accepted so far.
        /// </summary>
        public async Task<JsonResponse> UploadFile(FileStream fs, string utype, CancellationToken token)
        {
            // First we start the upload
            string url = $"/sdk?func=startupload&totalsize={fs.Length}&type={utype}&useCrc=true";
            var seqNum = 0;
            // Chunks are at most 20480 bytes; for a 50,000-byte file this sends 20480, 20480 and
            // then 9040 bytes.
            var blockSize = (int)Math.Min(fs.Length, 20480L);
            var block = new byte[blockSize];


            // Everything Ok?	
            var jResult = await SendCommandAsync(url, "Success");
            var ret = jResult;
            if (ret?.Success == true)
            {
                try
                {
                    // In fw 1.7 the operative sequence is:
                    // get /sdk?func=startupload - get status of upload
                    // then start a send of a file in pieces
                    // For FW 1.8 this is different.  It waits until there is
                    // a response from startupload (or whatever function you are
                    // doing to send a file to the meter and then only sends the
                    // file.  That is the basic difference between 1.7 and 1.8
                    var fwMatch = Regex.Match(FirmwareVersion, @"((\d+)[^\d](\d+))");
                    // The regex takes the first "digits, separator, digits" run, so "1.7.3" yields
                    // "1.7", which parses below 1.8.
                    if (fwMatch.Success && float.Parse(fwMatch.Value) < 1.8)
                       ret.Success = true;
                }
                catch (Exception ex)
                {
                    using var jObj = await EndUploadAsync("abort");
                    var msg = Environment.NewLine +
                        "UpdateMeterAsync(): threw exception:" + Environment.NewLine;
                    var exMsg = ex.ToFullExceptionString();
                    msg += "Ex: " + exMsg;
                    ret.Success = false;
                }
                
                // Running CRC, advanced only when a chunk is accepted, so a resent chunk is
                // checked against the last accepted value.
                var crc = 0U;
                var done = false;
                var failCount = 0;
                // Runs until the whole file has been read or five chunks in a row have failed;
                // every accepted chunk resets the failure counter.
                while (!done && (failCount < 5) && fs.Position < fs.Length)
                {
                    var readBytes = fs.Read(block, 0, block.Length);

                    // nextCrc is computed from the accepted CRC so far and only the bytes actually
                    // read in this pass.
                    var nextCrc = Crc.Crc32(crc, block.Take(readBytes));

                    url = $"/sdk?func=uploadchunk&seqnum={++seqNum}&chunksize={readBytes}&crc={nextCrc}";
                    // The previous response is disposed before it is replaced by this chunk's
                    // response.
                    ret?.Dispose();
                    var jRet = await SendCommandAsync(url, "Success",
                                        (readBytes < blockSize) ? block.Take(readBytes).ToArray() : block);
                    ret = jRet;
                    if (ret.Success)
                    {
                        crc = nextCrc;
                        failCount = 0;
                    }
                    else
                    {
                        failCount++;
                        // Do we have a CRC issue?
                        if (ret.Json is JObject jo0 &&
                            jo0.ContainsKey("nextSeqNum") && jo0.ContainsKey("crc"))
                        {
                            if (((seqNum + 1) == (int)ret.Json["nextSeqNum"]!) &&
                                (nextCrc == (uint)ret.Json["crc"]!))
                            {
                                crc = nextCrc;
                                failCount = 0;
                                continue;
                            }

                            // Otherwise the upload rewinds to the chunk the meter expects; for
                            // example, nextSeqNum 3 sets seqNum to 2 and the file position to 2 ×
                            // 20480 = 40960, and the next pass sends chunk 3 from there.
                            seqNum = ((int)ret.Json["nextSeqNum"]!) - 1;
                            fs.Position = seqNum * blockSize;
                        }
                    }
                }
            }

            // Returns the last chunk's response, or the startupload response when the upload could
            // not start.
            return ret;
        }

        /// <summary>
        /// Posts the whole file as a multipart field named "file" to "/{utype}?size=…", with the
        /// connection adding its own query parameters. Success is set before the post and is not
        /// changed from the HTTP status; the raw response body is returned in Data.
        /// </summary>
        public async Task<JsonResponse> UploadMultipartFormDataAsync(FileStream fs, string fileName, string utype, CancellationToken token)
        {
            var ret = new JsonResponse();
            // First we start the upload
            string url = $"/{utype}?size={fs.Length}";
            url = Connection?.AppendQuery(url);
            // Fixed multipart boundary string used to separate the form parts.
            using var form = new MultipartFormDataContent("HVM200+++++++++++++++002MVH");
            {
                ret.Success = true;
                form.Add(new StreamContent(fs), "file", fileName);
                var rsp = await Connection?.Client?.PostAsync(url, form, token);
                ret.Data = await rsp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            return ret!;
        }

        public override async Task<JsonResponse> FinishUpdateAsync()
        {
            // Goes through CallSdkAsync with only the function name rather than a full
            // "/sdk?func=" URL.
            var url = "finishupdate";
            return await CallSdkAsync(url);
        }

        public override async Task<JsonResponse> ClearErrorFlagsAsync(uint mask)
        {
            var url = "clearerrors";
            // The mask is sent as the "codes" argument so the meter clears only the error bits it
            // names.
            LDArgs? args = new LDArgs { { "codes", mask } };
            return await CallSdkAsync(url, args).ConfigureAwait(false);
        }

        #endregion

        #region Meter Change related Async worker process
        /// <summary>
        /// Default no-op hooks; derived models can override them to react to error and indicator
        /// flag changes.
        /// </summary>
        public override Task OnMeterErrorFlagsChange(uint flags)
        {
            return Task.CompletedTask;
        }

        public virtual Task EvaluateIndicatorFlags(uint flags)
        {
            return Task.CompletedTask;
        }

        public virtual Task EvaluateIndicator2Flags(uint flags)
        {
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Attempts to retrieve the file list from the meter, if the meter file
        /// count has changed since the last we will get a new list, otherwise
        /// we just return the last list.
        /// </summary>
        /// <returns></returns>
        public override async Task<JArray?> GetDataFileList()
        {
            // Fetches again only when the meter's FileCount differs from the count at the last
            // fetch, or when an update is flagged; for example, a last fetch of 120 files and a
            // FileCount of 125 triggers a new fetch. Otherwise the cached list is returned.
            if (_oldFileCount != FileCount || IsFileListUpdateNeeded)
            {
                if (!_inGettingListing)
                {
                    _inGettingListing = true;
                    try
                    {
                        FileList = await GetFileList();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message + ex.StackTrace);
                    }
                    finally
                    {
                        _inGettingListing = false;
                        // Runs even when the fetch throws; a null list records -1 so a later call
                        // tries again.
                        _oldFileCount = FileList?.Count ?? -1;
                    }
                }
            }
            return FileList;
        }

        private async Task<JArray> GetFileList()
        {
            var fileList = new JArray();
            bool success = true;
            int fileCount = FileCount;
            // Caps the page range at 100,000 files no matter what the meter reports.
            if (fileCount > 100000)
            {
                fileCount = 100000;
            }

            // If the meter never reports the listing as ready, the loop below does not run and an
            // empty list is returned.
            success = await CheckIfFileListReady();

            // We'll be going until one page past the end of our known list... 
            // this to ensure we caught all the files last time (some are timing
            // out?)
            // Sometimes this request takes longer than normal - it will timeout and send
            // failure notifications
            for (int index = 0; index < fileCount + 1500 && success; )
            {
                int start = index;
                int count = fileCount + 1500 - index > FileListPageSize ? FileListPageSize : fileCount + 1500 - index;

                // Keeps the page start from ever being negative.
                start = Math.Max(0, start);

                var result = await Connection.GetJsonAsync(_fmHelper.GetFileListCommand(start, count));
                if (result.Success && result.Json?["DataFiles"] != null)
                {
                    try
                    {
                        var fileCnt = ((JArray)result.Json["DataFiles"]!).Count;
                        if (fileCnt > 0)
                        {
                            // JArray.Merge appends this page's entries, and index moves forward by
                            // the number of entries the meter actually returned, not by the
                            // requested count.
                            fileList.Merge((JArray)result.Json["DataFiles"]!);
                            index += fileCnt;
                        }
                        else
                        {
                            success = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.Message + ex.StackTrace);
                        success = false;
                    }
                }
                else
                {
                    Console.WriteLine("Error getting data files, returning!");
                    success = false;
                }
            }

            return fileList;
        }

        /// <summary>
        /// Checks that the meter is finished getting the file listing into
        /// memory, needed before we can retrieve the list
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<bool> CheckIfFileListReady(int timeout = 120000)
        {
            bool success = true;
            JObject? tmp = null;
            bool done = false;
            while (!done && timeout > 0 && Connection.IsConnected)
            {
                var result = await Connection.GetJsonAsync("/sdk?func=queryfileliststatus");
                // Counts as a valid reply only when the request succeeded and the JSON text
                // contains "Success".
                if (result.Success && result.Json.ToString().Contains("Success"))
                {
                    tmp = result.Json! as JObject;
                    if (tmp != null && tmp["Progress"] != null && tmp["Progress"]!["ReturnValue"] != null &&
                        ((string)tmp["Progress"]!["ReturnValue"] == "2468"))
                    {
                        done = true;
                    }
                    else
                    {
                        timeout -= 1000;
                        // Exits as soon as the budget reaches exactly zero, so the last one-second
                        // pause is skipped.
                        if (timeout == 0)
                        {
                            break;
                        }

                        await Task.Delay(1000);
                    }
                }
                else
                {
                    timeout -= 1000;
                }
            }
            if (timeout <= 0)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Starts a download operation which if successful will result in the meter opening a
        /// download channel to the host PC.  dest is the target destination for our data, and cancellationtoken
        /// is used to cancel the download operation (as ideally we would preference local
        /// data over cloud updates).
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="type"></param>
        /// <param name="storage"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        public override Task<JObject> StartFileDownload(string filename, string type, int storage, System.IO.Stream dest, DownloadCause cause)
        {
            // Matches the file by name plus type and by storage, with a missing storage field
            // treated as 0. The download runs on the thread pool and is not awaited, so "Success"
            // only means the file was found in FileList.
            JObject ret = new JObject();
            var fileInfo = FileList?.FirstOrDefault(f => ((string)f["name"]! == filename + type) && ((((int?)f["storage"]) ?? 0) == storage));
            if (fileInfo is JObject)
            {
                _ = (Task.Run(() => DownloadFile(filename + type, storage, dest, cause)));
                ret["Result"] = "Success";
            }
            else
            {
                ret["Result"] = "Failed! File index out of range!";
            }
            return Task.FromResult(ret);
        }

        public override async Task<JObject?> DeleteFile(string filename, string type, int storage)
        {
            JObject? result = null;
            // filecmd with cmd=3 deletes the file; on success the meter's JSON object is returned,
            // otherwise a Result message.
            using var fileDel = await Connection.GetJsonAsync($"/sdk?func=filecmd&fn={filename + type}&cmd=3");
            {
                if (fileDel?.Success != true)
                {
                    result = new JObject { ["Result"] = "Failed to delete file" };
                }
                else
                {
                    result = fileDel.Json as JObject;
                }
            }
            return result;

        }

        /// <summary>
        /// Called after three failed attempts in a row; the default only logs, and derived models
        /// can add their own handling.
        /// </summary>
        protected virtual Task FailedDownload(JObject fileInfo)
        {
            Console.WriteLine("Failed to download file!!");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes the shared streaming routine a delegate that opens the download at any given
        /// offset.
        /// </summary>
        public override Task StreamDownload(int fileIndex, uint fileSize, System.IO.Stream outStream, DownloadStatusUpdate updateProgressBar)
            => StreamDownload(offset => GetDataStream(fileIndex, offset, fileSize), fileSize, outStream, updateProgressBar);

        /// <summary>
        /// Ends any download session first, giving it five seconds, and returns null if that call
        /// fails. It then requests "/download" for the index, size and offset, adding state=1 for a
        /// nonzero offset, and copies the session cookie into the default headers in place of any
        /// earlier one. ResponseHeadersRead lets the body be read as a stream.
        /// </summary>
        private async Task<HttpResponseMessage?> GetDataStream(int index, int offset, uint fileSize)
        {
            HttpResponseMessage? returnMsg = null;
            var source = new CancellationTokenSource();
            source.CancelAfter(5000);
            var url = $"/sdk?func=enddownload&downloadsessionid=0";
            using var resp = await Connection.GetJsonAsync(url, null, source.Token);
            if (resp?.Success == true)
            {
                url = $"/download?index={index}&size={fileSize}&offset={offset}";
                url += offset == 0 ? string.Empty : "&state=1";
                var strCookie = Connection.SessionCookie?.ToString();
                if (!string.IsNullOrEmpty(strCookie))
                {
                    Connection.Client.DefaultRequestHeaders.Remove("Cookie");
                    Connection.Client.DefaultRequestHeaders.Add("Cookie", strCookie);
                }

	            returnMsg = await Connection.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            }

            return returnMsg;
        }

        private async Task DownloadFile(string filename, int storage, System.IO.Stream dest, DownloadCause cause)
        {
            // Make sure we are getting a proper file
            try
            {
                // Nothing is downloaded when the destination or FileList is missing, although the
                // finally block still closes the destination.
                if (dest != null && FileList != null)
                {
                    var fileInfo = FileList?.FirstOrDefault(f => (string)f["name"]! == filename && ((((int?)f["storage"]) ?? 0) == storage)) as JObject;

                    if (fileInfo != null)
                    {
                        var size = (long)fileInfo["size"]!;

                        CancelDownloadInProgress = false;
                        // Downloads only when the meter's file is larger than the destination, so
                        // a destination that already holds the full file is left as it is.
                        if (size > dest.Length)
                        {
                            var offset = 0L;
                            dest.Seek(0, System.IO.SeekOrigin.End);
                            // Because && binds tighter than ||, this means "neither Analog nor
                            // Serial, or any model whose name contains HVM".
                            if ((Connection.ConnectionType != BrireTo.SDK.LorvaDex.Legacy.ConnectionType.Analog) &&
                                (Connection.ConnectionType != BrireTo.SDK.LorvaDex.Legacy.ConnectionType.Serial) || ModelName.Contains("HVM"))
                            {
                                // Resumes at the end of the destination, so bytes already written
                                // are kept and only the rest is requested.
                                offset = dest.Position;
                                if (offset < 0) offset = 0;


                                var failCount = 0;
                                // Buffer of 100 KiB for each read from the response stream.
                                var blockSize = (uint)102400;
                                while (offset < size && dest.CanWrite && !CancelDownloadInProgress)
                                {
                                    try
                                    {
                                        var block = new byte[blockSize];
                                        int readBytes = (int)Math.Min(blockSize, size - offset);
                                        // A null response throws inside the try, and that attempt
                                        // is then handled like any other failed one.
                                        var requestMessage = await GetDataStream((int)fileInfo["index"]!, (int)offset, (uint)size);
                                        var stream = await requestMessage.Content.ReadAsStreamAsync();
                                        if (requestMessage.StatusCode == HttpStatusCode.OK)
                                        {
                                            // Each read is limited to the bytes still missing, so
                                            // the destination never grows past the reported size.
                                            readBytes = await stream.ReadAsync(block, 0, (int)Math.Min(size - offset, block.Length));
                                            while (readBytes > 0)
                                            {
                                                dest.Write(block, 0, readBytes);
                                                dest.Flush();
                                                offset += readBytes;
                                                // Any bytes received reset the failure count, so
                                                // only attempts that deliver nothing in a row lead
                                                // to an abort.
                                                failCount = 0;
                                                readBytes = await stream.ReadAsync(block, 0, (int)Math.Min(size - offset, block.Length));
                                            }
                                        }
                                        else
                                        {
                                         Console.WriteLine("Error getting download stream");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        var exMsg = ex.ToFullExceptionString();
                                        Console.WriteLine("DownloadFile(): Download was canceled - Exception:" + Environment.NewLine + exMsg ?? "");
                                    }
                                    // After three failed attempts, the dialog is shown only for
                                    // manual downloads. FailedDownload runs and a notifying
                                    // destination is marked canceled before returning, and the
                                    // finally block still closes the destination.
                                    if (failCount >= 3)
                                    {
                                        if (cause == DownloadCause.Manual)
                                            MessageDialogViewModel.Show(Resources.GIDS_ERROR_ATTEMPTING_TO_DOWNLOAD, Resources.GIDS_ERROR_DOWNLOADING, LDDialogServiceStd.LDMessageBoxButton.OK, LDDialogServiceStd.LDMessageBoxImage.Warning);

                                        Console.WriteLine(filename + " Too many failures in download, aborting...");
                                        await FailedDownload(fileInfo);
                                        if (dest is INotifyingStream fs)
                                            fs.Failed(FileEventCause.Canceled, string.Empty);
                                        return;
                                    }

                                    // A short transfer waits a second, counts one failure and
                                    // requests again from the new offset; for example, a
                                    // 300,000-byte file that stops at 250,000 is re-requested at
                                    // offset 250,000 with state=1.
                                    if (dest.Position < size)
                                    {
                                        await Task.Delay(1000);
                                        failCount++;
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("Cannot download from Analog and Serial this way yet...");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (cause == DownloadCause.Manual)
                    MessageDialogViewModel.Show(Resources.GIDS_ERROR_ATTEMPTING_TO_DOWNLOAD, Resources.GIDS_ERROR_DOWNLOADING, LDDialogServiceStd.LDMessageBoxButton.OK, LDDialogServiceStd.LDMessageBoxImage.Warning);

                var exMsg = ex.ToFullExceptionString();
                Console.WriteLine("DownloadFile(): Exception during download - Exception:" + Environment.NewLine + exMsg ?? "");
            }
            finally
            {
                // The destination is closed on every path, whether or not anything was written, so
                // callers cannot reuse the stream afterwards.
                if (dest != null)
                {
                    dest.Close();
                }
            }
        }

        private void OnNotifyRead(object sender, FileReadEventArgs e)
        {
            // Percent of the file read so far; for example, Position 20480, Read 20480 and Size
            // 81920 give 40960 / 81920 × 100 = 50.
            int progress = (int)((float)((e.Position + e.Read) / (float)e.Size) * 100.0f);
            var msg = Resources.GIDS_uploadingFile;
            OnUpdateProgress(sender, new ProgressEventArgs(msg, progress, 0, 0));
        }

        public override bool IsDisposed
        {
            get => _isDisposed;
            set
            {
                this.RaiseAndSetIfChanged(ref _isDisposed, value);
            }
        }

        /// <summary>
        /// Disposes the owned disposables only when called from Dispose, and marks the model
        /// disposed once. base.Dispose runs in the finally block on every call, including repeat
        /// calls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose();
                        _disposables = null;
                    }
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Largest number of entries requested per file-list page.
        /// </summary>
        public static readonly int FileListPageSize = 500;
    }
}
