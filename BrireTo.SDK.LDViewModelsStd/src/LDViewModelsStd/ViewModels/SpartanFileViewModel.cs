/*
 * Presents one loaded meter record as a tab and answers an HTML view's requests, mostly with
 * JObject payloads that carry a "Result" field. Almost every query reads the SpartanRecord held in
 * _file; when it is absent, the method returns a "Failed" object instead. The constructor takes
 * the meter type from the record and picks the settings folder and device type used to load
 * settings files. Sound playback goes through the injected AudioPlayer, and the selection methods
 * load a record's stream before Play is called. The image methods all share a single file path in
 * the misc folder.
 */
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using ReactiveUI;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using System.IO;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    /// <summary>
    /// Tab view model for a single record file; it implements the file-view layout contract and
    /// releases the record and player when disposed.
    /// </summary>
    public class SpartanFileViewModel : TabViewModelBase, IFileViewLayout, IFileViewModelBase, IDisposable
    {
        private string _header;
        /// <summary>
        /// The record behind nearly every query. Dispose sets it to null, so afterwards the
        /// ?.-guarded methods return their "Failed" fallbacks.
        /// </summary>
        private SpartanRecord _file;
        private readonly IPathProvider _pathProvider;
        private readonly JsonSettingsFileIO _settingsFileInteraction;
        private readonly DeviceType _deviceType;
        /// <summary>
        /// Single path shared by ReadImage, SaveImage and DeleteImage, so all three act on the same
        /// file.
        /// </summary>
        private string _tempFilePath;
        private MeterType _model;
        /// <summary>
        /// Index of the sound record last loaded into the player; -1 means none has loaded yet.
        /// </summary>
        private int _currentSRec = -1;
        private bool _isDisposed;
        /// <summary>
        /// Set while SelectSoundRecordAndPos loads a stream; Play waits briefly for it to clear.
        /// </summary>
        private bool selectingSoundRec;
        
        public AudioPlayer Player { get; set; }
        public override string InfoBlock1 { get; } = "";
        public override string InfoBlock2 { get; } = "";
        public override string InfoBlock3 { get; } = "";
        public override string InfoBlock4 { get; } = "";
        
        public string BaseUrl
        {
            get => _header;
            set => this.RaiseAndSetIfChanged(ref _header, value);
        }

        public string FileName => _file?.DataFileName;
        public string SerialNumber => _file?.SerialNumber;
        
        /// <summary>
        /// Returns the numeric value of the meter type that the constructor resolved.
        /// </summary>
        public int GetModel()
        {
            return (int)_model;
        }
        
        double IFileViewLayout.HtmlButtonsPanelHeight { get; set; }
        bool IFileViewLayout.CSharpVisible { get; set; }
        bool IFileViewLayout.HvmGraphsVisible { get; set; }
        /// <summary>
        /// Explicit interface members; this view always reports HTML graphs.
        /// </summary>
        bool IFileViewLayout.UseHtmlGraphs { get; } = true;

        public SpartanRecord Record
        {
            get => _file;
            set => _file = value;
        }

        public override bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        /// <summary>
        /// The record is disposed and the player closed only for managed disposal. The _isDisposed
        /// check makes repeated calls skip that work, but base.Dispose still runs each time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // ReSharper disable once SuspiciousTypeConversion.Global
                        _file?.Dispose();
                        _file = null;
                        Player.Close();
                    }

                    IsDisposed = true;
                }
            }
            finally
            {
                // Runs in finally so the base class is disposed even if disposing the record or
                // closing the player throws.
                base.Dispose(disposing);
            }
        }

        public void GenerateReport()
        {
        }

        /// <summary>
        /// Construction
        /// </summary>
        public SpartanFileViewModel(IDevicePanelViewModel container, SpartanRecord file, IPathProvider pathProvider,
            AudioPlayer player, string baseUrl) : base(container, container?.LogProvider)
        {
            // The record is read right away, so a null file throws here.
            Header = file.DataFileName;
            TabType = TabType.SpartanFile;
            _file = file;
            _pathProvider = pathProvider;
            BaseUrl = baseUrl;
            Player = player;

            // The image methods read, append to and delete this path.
            _tempFilePath = _pathProvider.Misc("spartanLogo.png");

            // The meter type chooses which settings folder, title and extension the settings
            // loader uses below.
            MeterType meterType = TaldeFen.GetMeterTypeFromModel(file.Model);
            _model = meterType;

            // For meter types that match neither branch, _settingsFileInteraction stays null and
            // _deviceType keeps its default. LoadSettingsFile depends on both.
            if (meterType.Is730())
            {
                string settingsDir = _pathProvider.Setups("spartan");
                _settingsFileInteraction = new JsonSettingsFileIO(settingsDir,"Spartan Setup", "sps");
                _deviceType = DeviceType.Spartan;
            }
            else if (meterType.IsX21())
            {
                string settingsDir = _pathProvider.Setups("X21");
                _settingsFileInteraction = new JsonSettingsFileIO(settingsDir,"X21 Settings", "sls");
                _deviceType = DeviceType.X21;
            }
        }

        /// <summary>
        /// Builds an email payload with the model and serial subject, the body and the file names,
        /// and adds a plain-text summary under "noHtml". It publishes the payload as a
        /// "SendEmailWithAttachment" message and returns the same object.
        /// </summary>
        public JObject SendEmail(string body, string pdfName = "")
        {
            JObject dataToSend = new JObject
            {
                ["subject"] = TaldeFen.GetFullModelString(Record.MeterType) +
                              " SN " + _file?.SerialNumber,
                ["from"] = "SomeEmail@domain.com",
                ["body"] = body,
                ["filename"] = _file?.LocalDataFileName ?? "",
                ["pdfName"] = pdfName,
                ["filePath"] = _file.FilePath
            };

            JObject overallData = GetOverallData();
            // Plain-text header: full model string, " SN ", serial, then the data file name
            // followed by a blank line.
            string noHtmlBody = TaldeFen.GetFullModelString(Record.MeterType) +
                                " SN " + _file?.SerialNumber + "\r\n";
            noHtmlBody += _file?.DataFileName + "\r\n\r\n";

            // GetOverallData returns an object with only "Result" when there is no data. That
            // fails this pattern, so the plain text keeps just the header lines.
            if (overallData?["OverallFile"] is JObject overall)
            {
                foreach (var keyValuePairSummary in overall["summary"] as JObject)
                {
                    // Summary keys that contain "Batt" are left out; every other key is localized
                    // through LocalizeToken and written as "label: value".
                    if (!keyValuePairSummary.Key.ToString().Contains("Batt"))
                    {
                        noHtmlBody += $"{LocalizeToken(keyValuePairSummary.Key)}: {keyValuePairSummary.Value}\r\n";
                    }
                }

                noHtmlBody += $"Dosimeter 1 : {overall["settings"]["meas"]["Dos1Title"]}\r\n";
                // A "DOSE_MODE_DOSE" dosimeter lists the dose and TWA values; any other mode lists
                // Lex,8h values, LAeq, a peak level and LAFMax.
                if ("DOSE_MODE_DOSE" == overall["settings"]["meas"]["Dos1Mode"].ToString())
                {
                    noHtmlBody += $"    Dose: {overall["dose"]["Dose1DOSE"]}\r\n";
                    noHtmlBody += $"    Proj. Dose: {overall["dose"]["Dose1PDOSE"]}\r\n";
                    noHtmlBody += $"    TWA(8): {overall["dose"]["Dose1TWA"]}\r\n";
                    noHtmlBody += $"    Proj. TWA(8): {overall["dose"]["Dose1PTWA"]}\r\n";
                    noHtmlBody += $"    Lavg: {overall["dose"]["Dose1PTWA"]}\r\n";
                }
                else
                {
                    noHtmlBody += $"    Lex,8h: {overall["dose"]["Dose1LEPd_LEX"]}\r\n";
                    noHtmlBody += $"    Proj. Lex,8h: {overall["dose"]["Dose1PLEPd_PLEX"]}\r\n";
                    noHtmlBody += $"    LAeq: {overall["overallData"]["LAeq"]} dB\r\n";
                    // The eighth character of the peak weighting setting picks the peak key. For
                    // example, a value whose eighth character is C reads overallData["LCpk"]. A
                    // setting shorter than eight characters throws.
                    string lchar = overall["settings"]["meas"]["Dos1PeakWeighting"].ToString()[7].ToString();
                    noHtmlBody += $"    L{lchar}pk: {overall[$"overallData"][$"L{lchar}pk"]}\r\n";
                    noHtmlBody += $"    LAFMax: {overall["overallData"]["LAFMax"]}\r\n";
                }
            }
            
            // Both sentinel texts become "---" anywhere in the summary, including inside longer
            // numbers that contain them.
            noHtmlBody = noHtmlBody.Replace("Infinity", "---");
            noHtmlBody = noHtmlBody.Replace("-999.9", "---");

            dataToSend["noHtml"] = noHtmlBody;
            
            // Sent through the default weak-reference messenger, so delivery depends on whatever
            // recipients are registered for MessagePayload.
            WeakReferenceMessenger.Default.Send(new MessagePayload("SendEmailWithAttachment", dataToSend));

            return dataToSend;
        }

        /// <summary>
        /// Returns {"Results": {...}}. A missing file still gives Success but no "Images" array,
        /// and an exception sets Result "Failed" with ResultCode -1.
        /// </summary>
        public JObject ReadImage()
        {
            JObject imageResults = new JObject();
            JObject results = new JObject
            {
                ["Result"] = "Success",
                ["ResultCode"] = 0
            };

            try
            {
                if (File.Exists(_tempFilePath))
                {
                    JArray jArray = new JArray();
                    // The file bytes are decoded as ASCII text, the same encoding SaveImage
                    // writes. The same string fills both "Image" and "ImageData".
                    string imageData = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(_tempFilePath));

                    JObject image = new JObject
                    {
                        ["Image"] = imageData,
                        ["ImageData"] = imageData,
                        ["Id"] = 1,
                    };
                    jArray.Add(image);

                    results["Images"] = jArray;
                }    
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                results["Result"] = "Failed";
                results["ResultCode"] = -1;
            }

            imageResults["Results"] = results;

            return imageResults;
        }

        /// <summary>
        /// Writes the data as ASCII bytes at the end of the image file. A null data does nothing
        /// and still reports Success; an I/O exception reports Failed with -1.
        /// </summary>
        public JObject SaveImage(string data)
        {
            JObject results = new JObject
            {
                ["Result"] = "Success",
                ["ResultCode"] = 0
            };

            if (data != null)
            {
                try
                {
                    FileStream fs = File.OpenWrite(_tempFilePath);
                    fs.Seek(0, SeekOrigin.End);
                    fs.Write(System.Text.Encoding.ASCII.GetBytes(data), 0,
                        System.Text.Encoding.ASCII.GetBytes(data).Length);
                    fs.Close();
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                    results["Result"] = "Failed";
                    results["ResultCode"] = -1;
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes the shared image file if it exists. A missing file still counts as Success.
        /// </summary>
        public JObject DeleteImage(JObject data)
        {
            JObject results = new JObject
            {
                ["Result"] = "Success",
                ["ResultCode"] = 0
            };

            try
            {
                if (File.Exists(_tempFilePath))
                {
                    File.Delete(_tempFilePath);                    
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                results["Result"] = "Failed";
                results["ResultCode"] = -1;
            }

            return results;
        }

        /// <summary>
        /// Loads a settings file through the folder and device type that the constructor chose.
        /// </summary>
        public async Task<JObject> LoadSettingsFile(string title)
        {
            
            return await _settingsFileInteraction.ImportSpartanSettingsFile(_deviceType, title);
        }

        /// <summary>
        /// Writes the record's MetaRec to the record's own FilePath when it has one, otherwise to
        /// MetaRec's default target. No MetaRec gives "Failed".
        /// </summary>
        public async Task<JObject> UpdateSettingsMetaRec(JObject settings)
        {
            bool success = false;
            if (_file?.MetaRec != null)
            {
                if (!String.IsNullOrEmpty(_file?.FilePath))
                {
                    success = _file.MetaRec.WriteToFile(_file.FilePath);
                }
                else
                {
                    success = _file.MetaRec.WriteToFile();
                }                
            }

            return new JObject()
            {
                ["Result"] = success ? "Success" : "Failed"
            };
        }

        public JObject GetSettingsFromRecord()
        {
            return Record.GetSettingsFromRecord();
        }

        /// <summary>
        /// Any null result, including a missing record, becomes {"Result": "Failed"}.
        /// </summary>
        public JObject GetTimeHistoryRecords(int startRec, int stopRec)
        {
            JObject th = _file?.GetTimeHistoryRecords(startRec, stopRec, true);
            if (th == null)
            {
                th = new JObject();
                th.Add("Result", "Failed");
            }

            return th;
        }

        public JObject GetSessionLog()
        {
            // Requests session log records with the range 0 to -1 and uses the same Failed
            // fallback as the other queries.
            JObject sl = _file?.GetSessionLogRecords(0, -1);

            if (sl == null)
            {
                sl = new JObject();
                sl.Add("Result", "Failed");
            }

            return sl;
        }

        public async Task<JObject> GetMeasHistoryRecords(int first, int last)
        {
            JObject mh = await _file?.GetMeasHistRecordsAsJson(first, last, true);

            if (mh == null)
            {
                mh = new JObject();
                mh.Add("Result", "Failed");
            }

            return mh;
        }

        public JObject GetAudioData()
        {
            return Record.GetAudioData();
        }

        public JObject GetChartInfo()
        {
            // When MetaRec or its chart list is null, or the list is empty, the result is "Failed".
            if (_file == null || (_file.MetaRec?.ChartBlock?.Charts?.Count ?? 0) == 0)
            {
                return new JObject()
                {
                    { "Result", "Failed" }
                };
            }

            // Only the first chart's data is returned when several exist.
            return _file.MetaRec.ChartBlock.Charts[0].ChartData;
        }

        /// <summary>
        /// Without a record or its user fields, returns the four expected keys with empty strings,
        /// so the view always finds them.
        /// </summary>
        public JObject GetUserFields()
        {
            JObject userFields = _file?.GetUserFields();
            if (userFields == null)
            {
                userFields = new JObject();
                userFields["User"] = string.Empty;
                userFields["JobDescription"] = string.Empty;
                userFields["Location"] = string.Empty;
                userFields["Notes"] = string.Empty;
            }

            return userFields;
        }

        public JObject UpdateChartInfo(JObject info)
        {
            _file?.UpdateChartInfo(info);
            return new JObject
            {
                ["Result"] = _file != null ? "Success" : "Failed"
            };
        }

        /// <summary>
        /// With a record loaded, both of these requests are answered as "Not Applicable" for this
        /// record type.
        /// </summary>
        public JObject ExcludeIncludeDecay(JObject info)
        {
            return new JObject
            {
                ["Result"] = _file != null ? "Not Applicable" : "Failed"
            };
        }

        public JObject ObtainSummaryInfo(JObject info)
        {
            return new JObject
            {
                ["Result"] = _file != null ? "Not Applicable" : "Failed"
            };
        }

        /// <summary>
        /// Reports Success only when a record exists and the input has values. Missing keys are
        /// stored as empty strings.
        /// </summary>
        public JObject UpdateUserFields(JObject userFields)
        {
            JObject results = new JObject
            {
                ["Result"] = "Failed"
            };

            if (_file != null && userFields.HasValues)
            {
                string user = userFields?["User"]?.ToString() ?? string.Empty;
                string jobDesc = userFields?["JobDescription"]?.ToString() ?? string.Empty;
                string location = userFields?["Location"]?.ToString() ?? string.Empty;
                string notes = userFields?["Notes"]?.ToString() ?? string.Empty;

                _file?.UpdateUserFields(user, jobDesc, location, notes);
                // After the record changes, the file manager gets the updated record, if one is
                // available.
                FileMgr?.UpdateOrAddRecord(_file);
                results["Result"] = "Success";
            }
            
            return results;
        }
        
        public JObject GetOverallData()
        {
            JObject overallData = _file?.GetOverallDataJson();
            if (overallData == null)
            {
                overallData = new JObject();
                overallData["Result"] = "Failed";
            }

            return overallData;
        }

        public JObject GetModifiedData()
        {
            JObject modifiedData = _file?.GetModifiedDataJson();
            if (modifiedData == null)
            {
                modifiedData = new JObject();
                modifiedData["Result"] = "Failed";
            }

            return modifiedData;
        }

        /// <summary>
        /// Needs "start", "stop", "offset" and "exclude" keys that convert to int, int, float and
        /// bool. After the band is stored, the modified section is recalculated with the arguments
        /// 0 and 0.
        /// </summary>
        public JObject AddEditBand(JObject editBand)
        {
            if (editBand != null && editBand.HasValues)
            {
                _file?.ModEditBandInRecord((int)editBand["start"], (int)editBand["stop"],
                    (float)editBand["offset"], (bool)editBand["exclude"]);
                _file?.RecalculateModifiedSection(0, 0);
            }

            return new JObject()
            {
                ["Result"] = _file != null && editBand != null && editBand.HasValues ? "Success" : "Failed"
            };
        }

        public JArray GetEditBands()
        {
            return _file?.GetEditBands() ?? new JArray();
        }

        public JObject AddComment(JObject comment)
        {
            return new JObject
            {
                ["Result"] = _file != null ? "Success" : "Failed"
            };
        }

        public JArray GetComments()
        {
            return _file?.GetComments() ?? new JArray();
        }

        /// <summary>
        /// Loads a sound record into the player and completes the returned task with a result. The
        /// range check and Stop run on a worker thread, and the load runs on the UI thread through
        /// the dispatcher helper.
        /// </summary>
        public Task<JObject> SelectSoundRecord(int index)
        {
            var tcs = new TaskCompletionSource<JObject>();
            
            _ = Task.Run(() =>
            {
              try
              {
                // An index outside 0..Count-1 completes with "Out of range" and touches nothing.
                if (index < _file.SoundRecords.Count && index >= 0)
                {
                    Player.Stop();
                    Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                    {
                      try
                      {
                        // The count is checked again on the UI thread because the list is read at
                        // a later time than the worker's check.
                        if (_file.SoundRecords.Count > index)
                        {
                            if (_file.SoundRecords[index]?.DataStream != null)
                            {
                                _file.SoundRecords[index].DataStream.Position = 0; // Rewind just in case
                                if (Player.Load(_file.SoundRecords[index]?.DataStream)) // Transfer and 'Load' the sound record data
                                {
                                    _currentSRec = index;
                                    // _currentSRec changes only after a successful load.
                                    tcs.SetResult(new JObject()
                                    {
                                        { "Result", "Success" }
                                    });
                                }
                            }
                        }

                        // Covers a missing stream, a shrunken list or a failed load. Each leaves
                        // the task incomplete up to this point, so the caller gets "Failure".
                        if (!tcs.Task.IsCompleted)
                        {
                            tcs.SetResult(new JObject()
                            {
                                { "Result", "Failure" },
                                { "Message", "Missing or currupt sound record." },
                            });
                        }
                      }
                      catch (Exception ex)
                      {
                        // TrySetResult is used because the task may already be completed, and
                        // SetResult would throw on a second completion.
                        tcs.TrySetResult(new JObject() { { "Result", "Failure" }, { "Message", ex.ToFullExceptionString() } });
                      }
                    });
                }
                else
                {
                    tcs.SetResult(new JObject()
                    {
                        { "Result", "Out of range" }
                    });
                }
              }
              catch (Exception ex)
              {
                tcs.TrySetResult(new JObject() { { "Result", "Failure" }, { "Message", ex.ToFullExceptionString() } });
              }
            });
            
            return tcs.Task;
        }

        /// <summary>
        /// Runs synchronously. Any in-range index returns "Success", even when the load was skipped
        /// because another selection was running, the stream was null, or Player.Load returned
        /// false.
        /// </summary>
        public JObject SelectSoundRecordAndPos(int index, double offset)
        {
            if (index < _file.SoundRecords.Count && index >= 0)
            {
                if (!selectingSoundRec)
                {
                    if (_file.SoundRecords[index]?.DataStream != null)
                    {
                        // The flag covers the load and seek so Play waits instead of starting on a
                        // half-loaded stream.
                        selectingSoundRec = true;
                        _currentSRec = index;
                        // _currentSRec is set before the load here, unlike in SelectSoundRecord.
                        if (Player.Load(_file.SoundRecords[index]?.DataStream)) // Transfer and 'Load' the sound record data
                        {
                            // Negative offsets are treated as 0. The offset is in milliseconds, so
                            // 1500 seeks to 1.5 s.
                            if (offset < 0)
                            {
                                offset = 0;
                            }

                            Player.Position = TimeSpan.FromMilliseconds(offset);
                        }

                        selectingSoundRec = false;
                    }
                }

                return new JObject()
                {
                    { "Result", "Success" }
                };
            }

            return new JObject()
            {
                { "Result", "Out of range" }
            };
        }

        /// <summary>
        /// Starts playback on a background task. The countdown goes 4, 3, 2, 1, so it waits at most
        /// four 100 ms delays (about 400 ms) for a selection to finish, then plays anyway.
        /// </summary>
        public void Play()
        {
            _ = Task.Run(async () =>
            {
                var timeout = 4;
                while (timeout-- > 0 && selectingSoundRec)
                {
                    await Task.Delay(100);
                }

                Player.Play();
            });
        }

        public void Stop()
        {
            Player.Stop();
        }

        public void Pause()
        {
            Player.Pause();
        }

        /// <summary>
        /// The order matters: the settings are stored first, then applied to the record, and only
        /// then is MetaRec marked modified.
        /// </summary>
        public void SetModifiedSettings(JObject modifiedSettings)
        {
            Record.MetaRec.ModifiedSettings = modifiedSettings;
            Record.MetaRec.ApplyModifiedSettings(Record);
            Record.MetaRec.IsModified = true;
        }

        public bool IsAgencySupportEnabled => Record.AgencyInfo?.HasAgencyApprovalOption ?? false;

        public bool HasRoomAcousticsEnabled => Record.Rooms != null;

        /// <summary>
        /// Number of sound records in the current record; needs a loaded record.
        /// </summary>
        public int Count => _file.SoundRecords.Count;

        /// <summary>
        /// The player works in TimeSpan and the view in milliseconds; these properties convert both
        /// ways.
        /// </summary>
        public double Position
        {
            get => Player.Position.TotalMilliseconds;
            set => Player.Position = TimeSpan.FromMilliseconds(value);
        }

        public double Length => Player.Length.TotalMilliseconds;

        public double Volume
        {
            get => Player.Volume;
            set => Player.Volume = value;
        }

        /// <summary>
        /// Reads and writes the shared SpartanG4Options value directly, so every instance sees the
        /// same period.
        /// </summary>
        [KoObservable(TwoWay = true)]
        public int NoMotionWarningPeriod
        {
            get => SpartanG4Options.NoMotionWarningPeriod;
            set => SpartanG4Options.NoMotionWarningPeriod = value;
        }

        /// <summary>
        /// Maps known summary keys to resource strings. Null, empty and unknown tokens come back
        /// unchanged, so unlisted summary keys keep their raw names in the email text.
        /// </summary>
        private string LocalizeToken(string token)
        {
            string retVal = token;
            if (!String.IsNullOrEmpty(token))
            {
                switch (token)
                {
                case "StartTime":
                    retVal = Resources.GIDS_startTime;
                    break;
                case "StopTime":
                    retVal = Resources.GIDS_stopTime;
                    break;
                case "RunTime":
                    retVal = Resources.GIDS_runTime;
                    break;
                case "TPre-Calibration":
                    retVal = Resources.GIDS_preCalibrationTime;
                    break;
                case "Pre-Calibration":
                    retVal = Resources.GIDS_preCalibration;
                    break;
                case "Pre-Sensitivity":
                    retVal = Resources.GIDS_preSensitivity;
                    break;
                case "TPost-Calibration":
                    retVal = Resources.GIDS_postCalibrationTime;
                    break;
                case "Post-Calibration":
                    retVal = Resources.GIDS_postCalibration;
                    break;
                case "Post-Sensitivity":
                    retVal = Resources.GIDS_postSensitivity;
                    break;
                case "MotionPerc":
                    retVal = Resources.GIDS_motionPercentage;
                    break;
                case "OverloadCount":
                    retVal = Resources.GIDS_numOverloads;
                    break;
                case "OverloadDuration":
                    retVal = Resources.GIDS_overloadDuration;
                    break;
                }
            }
            return retVal;
        }

        public override Task SetMultiSelectCheckVisibilityAsync()
        {
            return Task.CompletedTask;
        }

        public override Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType)
        {
            return Task.FromResult(false);
        }

        public float GetDurationMs()
        {
            // The record's time history period multiplied by LDConstants.MilliPerSecond; needs a
            // loaded record.
            return _file.GetTimeHistoryPeriod() * (float)LDConstants.MilliPerSecond;
        }
    }
}
