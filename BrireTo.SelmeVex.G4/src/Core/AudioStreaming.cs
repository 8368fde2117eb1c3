/*
 * Plays a live audio stream from the meter through an NAudio player, can save it to a WAV or OGG
 * file, and drives the audio page in the embedded browser by calling its JavaScript functions
 * runClock, updateFFT, setSaveChkBox and stopAudio. Start chooses between a chunked HTTP reader
 * and a legacy polling loop, and also starts UpdateLoop, which refreshes the page's clock and FFT
 * every 250 ms. Both readers pass their bytes to ProcessBytes, which creates the decoded stream on
 * the first data, appends later data and copies the raw bytes to the save file; AdjustPlaybackRate
 * then starts, pauses or resumes playback according to how much audio is buffered. Stop only
 * clears _playing; the reader's finally block notices this and calls FinishStopping under _mutex
 * to close the file, stop the player and dispose the stream. InjectMeter must run before Start,
 * Compressed or CompressionSupported, because they all use _meter without checking it.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using LDAudioStreaming;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using System.Text;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4.Core;

/// <summary>
/// One instance owns the player, the decoded stream, the save file and the HTTP client of a single
/// streaming session, and can run one session after another.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public class AudioStreaming : IDisposable
{
    /// <summary>
    /// Makes a second Dispose call do nothing.
    /// </summary>
    private bool isDisposed;

    /// <summary>
    /// Cleanup only happens when disposing is true. Calling Stop first means a reader that is still
    /// running exits on its next check of _playing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.isDisposed)
        {
            if (disposing)
            {
                this.Stop();
                if (this._client != null)
                {
                    this._client.Dispose();
                    this._client = null;
                }
                
                (this._player as IDisposable)?.Dispose();
                this._player = null;
                if (this._meter != null)
                {
                    // Removes the handler so the meter no longer calls back into a disposed
                    // instance.
                    this._meter.AudioStreamEnded -= this._meter_AudioStreamEnded;
                    this._meter = null;
                }
                // With _browser null, the legacy loop condition fails and ProcessBytes ignores any
                // bytes that still arrive.
                this._browser = null;
            }
            this.isDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// True from Start until Stop, FinishStopping or the chunked reader clears _playing.
    /// </summary>
    public bool IsRunning
    {
        get { return this._playing; }
    }

    /// <summary>
    /// Whichever thread constructs this object provides _dispatcher. That dispatcher runs the
    /// clock, FFT, save-checkbox and device-busy prompt work, so the thread needs a running
    /// dispatcher loop for those calls to finish.
    /// </summary>
    public AudioStreaming(LDChromiumWebBrowser browser, ILogProvider logProvider, bool allowMultiClientStreaming)
	{
        this._allowMultiClientStreaming = allowMultiClientStreaming;
        this._volume_dB = 0.5f;
        this._browser = browser;
        this._dispatcher = Dispatcher.CurrentDispatcher;
        this._generalLog = logProvider.GetLog(LogType.GeneralLog);
    }

    /// <summary>
    /// Subscribes to the meter's end-of-stream event. Dispose removes the subscription again.
    /// </summary>
    public void InjectMeter(IMeterModel meter)
    {
        this._meter = meter;
        this._meter.AudioStreamEnded += this._meter_AudioStreamEnded;
    }

    /// <summary>
    /// Subscribes once per process, so every instance shares one lock flag.
    /// </summary>
    static AudioStreaming()
    {
        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    /// <summary>
    /// A lock sets the flag. An unlock or logon clears it. Any other switch reason leaves it as it
    /// was, and HasVisibleBrowser reads it to skip page updates while the workstation is locked.
    /// </summary>
    private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _sessionLocked = true;
        }
        else
	    {
            if(e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.SessionLogon)
            {
                _sessionLocked = false;
            }
        }
    }

    #region Public Methods

    /// <summary>
    /// Returns at once. When save is true, the dialog is shown later on the main window's
    /// dispatcher, and _save and the page checkbox change only after the user answers. When save is
    /// false with an open file, CloseFileIfNeeded finishes the file; with no file open, nothing
    /// changes.
    /// </summary>
    public void SaveFile(bool save)
    {
        if (save)
        {
            Task.Run(() =>
            {
                MainWindow.StaticMainWindow.Dispatcher.BeginInvoke(() =>
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.AddExtension = true;

                    // Compressed is read when the dialog opens, so the offered extension follows
                    // the meter's current compression setting.
                    if(this.Compressed)
                    {
                        saveFileDialog.Filter = "Ogg Vorbis File|*.ogg";
                        saveFileDialog.FileName = "AudioStream.ogg";
                        saveFileDialog.DefaultExt = ".ogg";
                    }
                    else
                    {
                        saveFileDialog.Filter = "Wave Audio File|*.wav";
                        saveFileDialog.FileName = "AudioStream.wav";
                        saveFileDialog.DefaultExt = ".wav";
                    }
                    // A null dialog result counts as a cancel.
                    save = saveFileDialog.ShowDialogSafe(System.Windows.Application.Current.MainWindow) ?? false;

                    // Any earlier file is closed before the new choice is applied, so cancelling
                    // the dialog also ends an ongoing save.
                    if (this._fs != null)
                    {
                        this._fs.Close();
                        this._fs = null;
                    }

                    if (save == true)
                    {
                        try
                        {
                            // Opens the chosen path as a writable stream. ProcessBytes writes
                            // every later chunk to it.
                            this._fs = saveFileDialog.OpenFile();
                        }
                        catch (IOException)
                        {
                            // Shows the error and clears save, so the checkbox ends unticked.
                            MsgBox.Show(string.Format(global::BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANNOT_SAVE_TO_FILE, saveFileDialog.SafeFileName));
                            save = false;
                        }
                        
                    }
                    this._save = save;
                    setSaveState(save);
                });
            });
        }
        else if (this._fs != null)
        {
            // This path patches the WAV header, unlike the direct close inside the dialog
            // callback.
            this.CloseFileIfNeeded();
            setSaveState(save);
        }
    }

    /// <summary>
    /// Runs when the meter reports that the stream ended, and does nothing unless a session is
    /// playing. A MeterReset cause passes force to Stop, which makes meters older than 4.6.3
    /// receive an explicit end command.
    /// </summary>
    private void _meter_AudioStreamEnded(object sender, AudioStreamKillCause e)
    {
        _generalLog.Write(LogLevel.Info, $"AudioStreamEnded callback received - Cause: {e}", LogOutputType.LogFile);
        
        if (this._playing)
        {
            string text = null;
            lock (this._mutex)
            {
                this.Stop(e == AudioStreamKillCause.MeterReset);
                // RunClock and UpdateFFT check _playing under this same lock before raising their
                // flags. Stop has just cleared _playing, so no new update can start, and this
                // waits in 100 ms steps only for updates already in flight.
                while (this._updatingUI || this._updatingFFT)
                {
                    MessagePump.SleepWithPump(100);
                }
                // Causes not listed here show no message. The reader's own finally block still
                // does the cleanup.
                switch (e)
                {
                    case AudioStreamKillCause.SettingsChanged:
                        _generalLog.Write(LogLevel.Info, "Audio stream ended due to settings change", LogOutputType.LogFile);
                        text = global::BrireTo.SDK.MimeMex.Properties.Resources.GIDS_AUDIO_STREAM_STOPPED_SETTINGS;
                        break;
                    case AudioStreamKillCause.StreamEndedNicely:
                    case AudioStreamKillCause.Unknown:
                        _generalLog.Write(LogLevel.Info, "Audio stream ended normally or due to unknown cause", LogOutputType.LogFile);
                        // Only these causes clear StreamingAudio here. For SettingsChanged,
                        // FinishStopping clears it.
                        this._meter.StreamingAudio = false;
                        text = global::BrireTo.SDK.MimeMex.Properties.Resources.GIDS_AUDIO_STREAM_STOPPED_USER;
                        break;
                }
            }
            // The message box is shown outside the lock so a modal wait does not hold _mutex.
            // FinishStopping may run again from the reader's finally; by then the file and stream
            // are null and are skipped.
            if (text != null)
            {
                MsgBox.Show(text);
                this.FinishStopping();
            }
        }
    }

    /// <summary>
    /// Applied to the live stream at once. ProcessBytes copies the stored value onto each new
    /// stream.
    /// </summary>
    public bool DynamicRange
    {
        get { return this._dynamicRange; }
        set 
        {
            if (this._dynamicRange != value)
            {
                this._dynamicRange = value;
                if (this._audioStream != null)
                {
                    this._audioStream.DynamicGain = value;
                }
            }
        }
    }

    public bool GetDynamicRange()
    {
        return this.DynamicRange;
    }

    public void SetDynamicRange(bool dynamicRange)
    {
        this.DynamicRange = dynamicRange;
    }

    /// <summary>
    /// Time in seconds that must be buffered before playback starts or resumes (see
    /// AdjustPlaybackRate). Start sets it.
    /// </summary>
    public double BufferSize { get; set; }

    /// <summary>
    /// Stored as float and pushed to the live stream. AdjustPlaybackRate applies it again before
    /// each Init.
    /// </summary>
    public double Volume_dB
    {
        get { return this._volume_dB; }
        set 
        {
            this._volume_dB = (float)value;
            if (this._audioStream != null)
            {
                this._audioStream.Volume_dB = this._volume_dB;
            }
        }
    }

    public double GetVolume_dB()
    {
        return this.Volume_dB;
    }

    public void SetVolume_dB(double volume_dB)
    {
        this.Volume_dB = volume_dB;
    }

    /// <summary>
    /// Read from the meter's measurement properties on every access. A missing
    /// TAG_AUDIO_COMPRESSION gives a null int?, which GetValueOrDefault turns into 0, so only the
    /// value 1 means compressed.
    /// </summary>
    public bool Compressed
    {
        get { return ((int?)this._meter.MeasPropsJson["TAG_AUDIO_COMPRESSION"]).GetValueOrDefault() == 1; }
    }

    /// <summary>
    /// True only when the meter's Is831C is set.
    /// </summary>
    public bool CompressionSupported
    {
        get {return this._meter.Is831C; }
    }

    /// <summary>
    /// Setting true starts the asynchronous dialog, so reading Save straight afterwards still
    /// returns the old value until the user answers.
    /// </summary>
    public bool Save
    {
        get { return this._save; }
        set
        {
            this.SaveFile(value);
        }
    }

    public bool GetSave()
    {
        return this.Save;
    }

    public void SetSave(bool save)
    {
        this.Save = save;
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Sends startaudiostream, adding format=ogg when compression is on. On success it reads the
    /// sample rate and stream ID, then keeps requesting getaudiostream for that ID, awaiting each
    /// reply before sending the next. On a Device Busy reply it asks the user and can end the other
    /// stream and start a fresh loop. Any other failure calls Stop.
    /// </summary>
    private async Task StreamLegacyLoop()
    {
        //Legacy polling-based streaming method
        JObject jbool = null;
        // Used when the start reply has no SampleRate.
        int sampleRate = 8000;
        _generalLog.Write(LogLevel.Debug, "StreamLegacyLoop: Starting legacy audio stream", LogOutputType.LogFile);
        
        if (this._meter == null)
        {
            _generalLog.Write(LogLevel.Error, "StreamLegacyLoop: Meter is null", LogOutputType.LogFile);
            return;
        }

        // v tells whether the reply reported Success. jbool holds the parsed reply and may be
        // null.
        bool v = this._meter.GetJSON("/sdk?func=startaudiostream" + (this.Compressed ? "&format=ogg" : ""), "Success", out jbool);
        if (!v)
        {
            // A reply with no ResultName is logged as "Unknown".
            string rn = (string)jbool?["ResultName"] ?? "Unknown";
            _generalLog.Write(LogLevel.Warning, $"StreamLegacyLoop: Failed to start audio stream. ResultName: {rn}, Compressed: {this.Compressed}", LogOutputType.LogFile);
        }
        
        if (v && jbool != null)
        {
            try
            {
                // Missing fields fall back: for example, a reply without SampleRate or StreamID
                // gives 8000 and 0.
                sampleRate = (int)(jbool["SampleRate"] ?? 8000);
                _streamID = (uint)(jbool["StreamID"] ?? 0);
                _generalLog.Write(LogLevel.Info, $"StreamLegacyLoop: Audio stream initialized - StreamID: {_streamID}, SampleRate: {sampleRate}, Compressed: {this.Compressed}", LogOutputType.LogFile);
                
                // The loop ends when Stop or FinishStopping clears _playing, when Dispose drops
                // the browser or meter, or when the page's browser is disposed.
                while (this._meter != null && this._browser != null && !this._browser.IsDisposed && this._playing)
                {
                    try
                    {
                        RawResponse rr = await _meter.Connection.GetRawAsync("/sdk?func=getaudiostream&id=" + _streamID);
                        // A successful but empty reply is skipped, and the playback check below
                        // still runs.
                        if (rr.Success && rr.Data.Length > 0)
                        {
                            // The finally block reads this flag to decide whether the meter still
                            // needs an endaudiostream call.
                            this._meter.StreamingAudio = true;
                            _generalLog.Write(LogLevel.Debug, $"StreamLegacyLoop: Received {rr.Data.Length} bytes", LogOutputType.LogFile);
                            this.ProcessBytes(sampleRate, this.Compressed, rr.Data, rr.Data.Length);
                        }
                        else if (!rr.Success)
                        {
                            _generalLog.Write(LogLevel.Warning, $"StreamLegacyLoop: GetRawAsync failed - Success: {rr.Success}", LogOutputType.LogFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed read is logged and polling continues. Only exceptions outside
                        // this inner try end the loop.
                        _generalLog.Write(LogLevel.Error, $"StreamLegacyLoop: Exception during stream read - {ex.Message}", LogOutputType.LogFile);
                        ConsoleHelper.WriteLine(ex.Message);
                    }
                    // Runs on every pass, so pause and resume decisions follow the buffer even
                    // when no data arrived.
                    this.AdjustPlaybackRate();
                }
            }
            catch (Exception ex)
            {
                _generalLog.Write(LogLevel.Error, $"StreamLegacyLoop: Exception in main loop - {ex.Message}", LogOutputType.LogFile);
                ConsoleHelper.WriteLine(ex.Message);
            }
            finally
            {
                // Holding _mutex keeps the end command and cleanup from interleaving with the
                // meter's AudioStreamEnded handler.
                lock (this._mutex)
                {
                    if (this._meter != null && this._meter.StreamingAudio)
                    {
                        _generalLog.Write(LogLevel.Debug, "StreamLegacyLoop: Ending audio stream", LogOutputType.LogFile);
                        this._meter.GetJSON("/sdk?func=endaudiostream&id=" + _streamID, "Success", out jbool);
                    }
                    this.FinishStopping();
                }
                if(this._audioStream != null)
                    this.RunClock(this._audioStream.CurrentTime.TotalSeconds, 0);

                this.UpdateFFT(new float[FFT_BIN_COUNT]);
            }
        }
        else if (this._browser != null && !this._browser.IsDisposed && jbool != null)
        {
            //was a device busy error?
            if ((string)jbool["ResultName"] == "Device Busy")
            {
                _generalLog.Write(LogLevel.Warning, "StreamLegacyLoop: Device is busy, asking user to retry", LogOutputType.LogFile);
                
                MessageBoxResult result = MessageBoxResult.None;

                // Blocks this background loop until the user answers the prompt on the UI
                // dispatcher.
                this._dispatcher.Invoke(() =>
                {
                    result = MsgBox.Show(global::BrireTo.SDK.MimeMex.Properties.Resources.GIDS_AUDIO_STREAM_IN_PROGRESS, "", MessageBoxButton.OKCancel);
                });

                if (MessageBoxResult.OK == result)
                {
                    _generalLog.Write(LogLevel.Debug, "StreamLegacyLoop: User chose to retry, ending current stream", LogOutputType.LogFile);
                    
                    //try to kill the stream, and then retry the start
                    if (this._meter != null)
                    {
                        // This end call carries no stream ID, since no ID was received for this
                        // attempt.
                        this._meter.GetJSON("/sdk?func=endaudiostream", "Success", out jbool);
                    }
                    // Starts a new loop and lets this one return. _playing stays true, so the
                    // UpdateLoop started by Start keeps running.
                    Task.Run(() => StreamLegacyLoop());
                }
                else if (this._browser != null && !this._browser.IsDisposed)
                {
                    _generalLog.Write(LogLevel.Debug, "StreamLegacyLoop: User cancelled", LogOutputType.LogFile);
                    this.Stop();
                }
            }
            else
            {
                this.Stop();
            }
        }
        else
        {
            this.Stop();
        }
    }

    /// <summary>
    /// Opens one long HTTP GET to the meter's /audiostream and reads its body in 4096-byte chunks
    /// until the meter closes it, a read throws IOException, or _playing is cleared. An audio/ogg
    /// content type selects the compressed decoder. A 503 reply shows a message and ends without
    /// streaming; the finally block still runs cleanup.
    /// </summary>
    private async Task StreamChunkedLoop()
    {
        _generalLog.Write(LogLevel.Debug, "StreamChunkedLoop: Starting chunked audio stream", LogOutputType.LogFile);
        
        // Create HTTP client explicitly when starting streaming
        MakeHttpClient();

        int sampleRate = 8000;
        try
        {
            _generalLog.Write(LogLevel.Debug, "StreamChunkedLoop: Connecting to " + _meter.Connection.BaseUrl + "/audiostream", LogOutputType.LogFile);
            
            // The Ticks query value makes each request URL different. ResponseHeadersRead lets the
            // body be read as it arrives instead of waiting for it to finish.
            using (HttpResponseMessage response = await _client.GetAsync($"{_meter.Connection.BaseUrl}/audiostream?{DateTime.Now.Ticks}", HttpCompletionOption.ResponseHeadersRead))
            {
                _generalLog.Write(LogLevel.Debug, $"StreamChunkedLoop: Response status code: {response.StatusCode}", LogOutputType.LogFile);
                
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    _generalLog.Write(LogLevel.Warning, "StreamChunkedLoop: Service unavailable (HTTP 503)", LogOutputType.LogFile);
                    MsgBox.Show(global::BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANT_STREAM);
                    return;
                }

                string contentType = response.Content.Headers.GetValues("Content-Type").FirstOrDefault()?.ToLower();
                
                var sampleRateHeaders = response.Headers.GetValues("X-SampleRate");
                // Select is deferred, so int.Parse runs inside this try when FirstOrDefault reads
                // the value. For example, "16000" gives 16000, while "abc" throws and falls back
                // to 8000.
                try
                {
                    sampleRate = sampleRateHeaders.Select(int.Parse).FirstOrDefault();
                }
                catch
                {
                    _generalLog.Write(LogLevel.Warning, "StreamChunkedLoop: Failed to parse sample rate from headers, using default 8000", LogOutputType.LogFile);
                    sampleRate = 8000;
                }
                
                _generalLog.Write(LogLevel.Info, $"StreamChunkedLoop: Audio stream initialized - ContentType: {contentType}, SampleRate: {sampleRate}", LogOutputType.LogFile);

                using (var audioStream = await response.Content.ReadAsStreamAsync())
                {
                    byte[] buffer = new byte[4096];
                    int read;

                    // Set before the first byte arrives, so the meter counts as streaming while
                    // this waits.
                    this._meter.StreamingAudio = true;
                    while (this._playing)
                    {
                        try
                        {
                            // A synchronous read: this task's thread blocks until data arrives or
                            // the connection ends, so a Stop takes effect only after the read
                            // returns.
                            read = audioStream.Read(buffer, 0, buffer.Length);
                            
                            if (read > 0)
                            {
                                _generalLog.Write(LogLevel.Debug, $"StreamChunkedLoop: Received {read} bytes", LogOutputType.LogFile);
                            }
                            else
                            {
                                // A read of 0 means the meter closed the response: the loop ends
                                // after this pass.
                                this._playing = false;
                            }
                            
                            // ProcessBytes ignores zero-length reads.
                            this.ProcessBytes(sampleRate, contentType == "audio/ogg", buffer, read);
                            this.AdjustPlaybackRate();
                        }
                        catch (IOException ex)
                        {
                            _generalLog.Write(LogLevel.Warning, $"StreamChunkedLoop: IOException during stream read - {ex.Message}", LogOutputType.LogFile);
                            // A broken connection ends the loop. Other exceptions below are
                            // logged, and reading continues.
                            this._playing = false;
                            this._meter.StreamingAudio = false;
                        }
                        catch (Exception ex)
                        {
                            _generalLog.Write(LogLevel.Error, $"StreamChunkedLoop: Exception during stream read - {ex.Message}", LogOutputType.LogFile);
                            ConsoleHelper.WriteLine(ex.Message);
                        }
                    }
                    // Does nothing if _playing is already false.
                    this.Stop();
                }
            }
        }
        catch (Exception ex)
        {
            string exstr = ex.ToFullExceptionString();
            _generalLog.Write(LogLevel.Error, $"StreamChunkedLoop: Exception - {exstr}", LogOutputType.LogFile);
            // Returning here still runs the finally block, so cleanup happens on errors too.
            return;
        }
        finally
        {
            lock (this._mutex)
            {
                this.FinishStopping();
            }
            if (this._audioStream != null)
                this.RunClock(this._audioStream.CurrentTime.TotalSeconds, 0);

            this.UpdateFFT(new float[FFT_BIN_COUNT]);
        }
    }

    /// <summary>
    /// Buffered time is TotalTime minus CurrentTime. Example with BufferSize 2: a stopped player
    /// starts once more than 2 s is queued, pauses when less than 0.5 s remains, and resumes once
    /// more than 2 s is queued again. Init is only called from the Stopped state, and
    /// FinishStopping's player Stop returns the player to that state, so the next session calls
    /// Init with its new stream.
    /// </summary>
    private void AdjustPlaybackRate()
    {
        if (this._audioStream != null && this._player != null && this._playing)
        {
            switch (this._player.PlaybackState)
            {
                case PlaybackState.Stopped:
                    if(this._audioStream.TotalTime - this._audioStream.CurrentTime > TimeSpan.FromSeconds(this.BufferSize))
                    {
                        // Set volume before init/play
                        this._audioStream.Volume_dB = this._volume_dB;
                        this._player.Init(this._audioStream);
                        this._player.Play();
                    }
                    break;
                case PlaybackState.Playing:
                    if ((this._audioStream.TotalTime - this._audioStream.CurrentTime) < TimeSpan.FromSeconds(0.5))
                    {
                        this._player.Pause();
                    }
                    break;
                case PlaybackState.Paused:
                    if (this._audioStream.TotalTime - this._audioStream.CurrentTime > TimeSpan.FromSeconds(this.BufferSize))
                    {
                        this._player.Play();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Ignores empty reads, a missing or disposed browser, and calls made after _playing is
    /// cleared. The first chunk goes to the stream's constructor instead of PushBytes. Uncompressed
    /// data is decoded as one channel at the given sample rate. Each accepted chunk is also written
    /// unchanged to the save file.
    /// </summary>
    private void ProcessBytes(int sampleRate, bool compressed, byte[] data, int read)
    {
        if (read > 0 && this._browser != null && !this._browser.IsDisposed)
        {
            if (this._playing)
            {
                if (this._audioStream == null)
                {
                    if (compressed)
                    {
                        _generalLog.Write(LogLevel.Debug, $"ProcessBytes: Creating LDOggStream with {read} bytes", LogOutputType.LogFile);
                        this._audioStream = new LDOggStream(data, read);
                        this._audioStream.DynamicGain = this._dynamicRange;
                    }
                    else
                    {
                        _generalLog.Write(LogLevel.Debug, $"ProcessBytes: Creating LDWaveStream with {read} bytes, SampleRate: {sampleRate}", LogOutputType.LogFile);
                        this._audioStream = new LDWaveStream(data, read, sampleRate, 1);
                        this._audioStream.DynamicGain = this._dynamicRange;
                        if (this._fs != null)
                        {
                            // Leaves space for the standard 44-byte PCM WAV header, which
                            // CloseFileIfNeeded writes once the data length is known.
                            this._fs.Seek(44, SeekOrigin.Begin);
                        }
                    }
                }
                else
                {
                    this._audioStream.PushBytes(data, read);
                }

                if (this._fs != null)
                {
                    this._fs.Write(data, 0, read);
                }
            }  
        }
    }

    /// <summary>
    /// Creates the client once and reuses it for every later chunked session; Dispose releases it.
    /// The handler comes from the IHttpClientFactory registered in the Ioc container. The infinite
    /// timeout lets an open-ended audio body be read for as long as the meter keeps sending.
    /// </summary>
    private void MakeHttpClient()
    {
        if (this._client == null)
        {
            _generalLog.Write(LogLevel.Debug, "MakeHttpClient: Creating HttpClient", LogOutputType.LogFile);
            var httpClientFactory = Ioc.Default.GetService<IHttpClientFactory>();
            var httpHandler = httpClientFactory?.GetHttpClientHandler();
            
            this._client = new HttpClient(httpHandler) { Timeout = Timeout.InfiniteTimeSpan };
            _generalLog.Write(LogLevel.Debug, "MakeHttpClient: HttpClient created successfully", LogOutputType.LogFile);
        }
    }

    private void CloseFileIfNeeded()
    {
        if (this._fs != null)
        {
            // OGG output is written as received with no header rewrite; only WAV needs its size
            // fields patched on close.
            // With no audio stream no audio has arrived, so nothing was written and the empty
            // file is closed without a header.
            if (!this.Compressed && this._audioStream != null)
            {
                // Data size is the file length after the header. For example, a position of 16044
                // gives 16000 bytes of samples.
                int c = (int)this._fs.Position - 44;
                this._fs.Seek(0, SeekOrigin.Begin);
                // This header is written from the audio stream's sample rate and channel count;
                // FinishStopping calls this before disposing the stream.
                WaveAudio.WriteHeader(new BinaryWriter(this._fs), this._audioStream.SampleRate, this._audioStream.Channels, 16, c);
            }
            // Clears _save as well, so Save reads false once the file is closed.
            this._save = false;
            this._fs.Close();
            this._fs = null;
        }
    }

    private bool HasBrowser()
    {
        return this._browser != null && !this._browser.IsDisposed;
    }

    /// <summary>
    /// True only when the main window exists and is not minimized, the session is not locked, and
    /// the browser is alive, visible and not loading. Callers read it inside dispatcher callbacks,
    /// because it reads the browser's UI state.
    /// </summary>
    private bool HasVisibleBrowser()
    {
        bool b = false;
        if ((System.Windows.Application.Current?.MainWindow?.WindowState ?? WindowState.Minimized) != WindowState.Minimized && !_sessionLocked)
        {
            if (this.HasBrowser() && this._browser.IsVisible && !this._browser.IsLoading)
            {
                b = true;
            }
        }
        return b;
    }

    /// <summary>
    /// Repeats every 250 ms while playing. The second clock value is the buffered time in seconds:
    /// for example, 12000 buffered samples at 8000 Hz gives 1.5.
    /// </summary>
    private async Task UpdateLoop()
    {
        while (_playing)
        {
            // Wait a quarter second
            await Task.Delay(250);

            if (_audioStream != null)
            {
                // FinishStopping on another thread can dispose and null the stream between the
                // null check and these reads. Any exception is dropped and the loop carries on
                // until _playing is false.
                try
                {
                    this.RunClock(_audioStream.CurrentTime.TotalSeconds, (double)_audioStream.BufferedSamples / (double)_audioStream.SampleRate);
                    this.UpdateFFT(_audioStream.FFT);
                }
                catch
                {
                    // IGNORE
                }
            }
        }
    }

    /// <summary>
    /// Sets BufferSize and _playing before launching the tasks, so they see the session as running.
    /// Chunked mode needs both multi-client permission and a meter version of at least 4.6.5;
    /// otherwise the legacy loop is used. UpdateLoop runs alongside either reader.
    /// </summary>
    public void Start(double bufferSize)
    {
        this.BufferSize = bufferSize;
        this._playing = true;
        var version = this._allowMultiClientStreaming && this._meter.HldVersion.VersionGreaterOrEqualTo("4.6.5") ? "Chunked" : "Legacy";
        _generalLog.Write(LogLevel.Info, $"Starting audio stream - Mode: {version}, BufferSize: {bufferSize}, AllowMultiClient: {_allowMultiClientStreaming}, MeterVersion: {this._meter.HldVersion}", LogOutputType.LogFile);
        if (this._allowMultiClientStreaming && this._meter.HldVersion.VersionGreaterOrEqualTo("4.6.5"))
        {
            Task.Run(() => this.StreamChunkedLoop());
        }
        else
        {
            Task.Run(() => this.StreamLegacyLoop());
        }
        Task.Run(() => this.UpdateLoop());
    }

    /// <summary>
    /// Only clears _playing. The reader exits on its next check, and its finally block calls
    /// FinishStopping. Forced stops also send endaudiostream with the current stream ID, but only
    /// to meters older than 4.6.3.
    /// </summary>
    public void Stop(bool force = false)
    {
        if (this._playing)
        {
            _generalLog.Write(LogLevel.Info, $"Stopping audio stream - Force: {force}, MeterVersion: {this._meter?.HldVersion}", LogOutputType.LogFile);
            if(force && !this._meter.HldVersion.VersionGreaterOrEqualTo("4.6.3"))
            {
                _generalLog.Write(LogLevel.Debug, "Sending force end audio stream command", LogOutputType.LogFile);
                JObject jbool = null;
                this._meter?.GetJSON("/sdk?func=endaudiostream&id=" + _streamID, "Success", out jbool);
            }

            this._playing = false;
        }
    }

    /// <summary>
    /// The page's stopAudio runs through the browser's dispatcher. If the page is not visible, a
    /// one-time IsVisibleChanged handler runs it later. Exceptions are logged instead of thrown, so
    /// the readers' finally blocks always complete.
    /// </summary>
    private void FinishStopping()
    {
        try
        {
            _generalLog.Write(LogLevel.Debug, "FinishStopping: Starting cleanup", LogOutputType.LogFile);
            this.CloseFileIfNeeded();
            if (this.HasBrowser() && this._browser.CanExecuteJavascriptInMainFrame)
            {
                this._browser.Dispatcher.Invoke(() =>
                {
                    if (this.HasVisibleBrowser())
                    {
                        _generalLog.Write(LogLevel.Debug, "FinishStopping: Executing stopAudio() on visible browser", LogOutputType.LogFile);
                        this._browser.ExecuteScriptAsync("stopAudio();");
                    }
                    else if (this.HasBrowser())
                    {
                        _generalLog.Write(LogLevel.Debug, "FinishStopping: Browser not visible, deferring stopAudio() call", LogOutputType.LogFile);
                        // The handler unsubscribes itself after its first call.
                        this._browser.IsVisibleChanged += this._browser_IsVisibleChanged;
                    }
                });
            }
            this._playing = false;
            if (this._player != null)
            {
                this._player.Stop();
            }
            if (this._meter != null)
            {
                this._meter.StreamingAudio = false;
            }
            if (this._audioStream != null)
            {
                _generalLog.Write(LogLevel.Debug, "FinishStopping: Disposing audio stream", LogOutputType.LogFile);
                // Disposing and nulling the stream means the next session's first chunk creates a
                // new one in ProcessBytes.
                this._audioStream.Dispose();
                this._audioStream = null;
            }
            _generalLog.Write(LogLevel.Info, "FinishStopping: Audio stream cleanup completed", LogOutputType.LogFile);
        }
        catch (Exception ex)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("An error occurred while trying to stop an audio stream:\n\n");
            stringBuilder.Append(ex.Message);
            stringBuilder.Append("\n\nStack Trace:\n");
            stringBuilder.Append(ex.StackTrace);

            var str = stringBuilder.ToString();
            _generalLog.Write(LogLevel.Error, $"{str}", LogOutputType.LogFile);
        }
    }

    private void _browser_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Calls stopAudio only if the page is still an audio streaming address when it becomes
        // visible or hidden. It then unsubscribes either way.
        if(this._browser.CanExecuteJavascriptInMainFrame && this._browser.Address.ToLower().Contains("audiostreaming"))
        {
            this._browser.ExecuteScriptAsync("stopAudio();");
        }
        this._browser.IsVisibleChanged -= this._browser_IsVisibleChanged;
    }

    /// <summary>
    /// Fire-and-forget. _updatingUI is set under _mutex only while still playing, and cleared once
    /// the dispatcher work has finished, so the end-of-stream handler can wait for it. Invariant
    /// culture keeps the decimal point a dot, for example 12.5 and never 12,5 in a comma locale.
    /// </summary>
    private async void RunClock(double seconds, double size)
    {
        try
        {
            if (this.HasBrowser() && this._playing)
            {
                lock (this._mutex)
                {
                    if (!this._playing)
                        return;

                    this._updatingUI = true;
                }

                try
                {
                    await this._dispatcher.BeginInvoke(() =>
                    {
                        if (this.HasVisibleBrowser() && this._browser.CanExecuteJavascriptInMainFrame)
                        {
                            this._browser.ExecuteScriptAsync($"runClock({{seconds:{seconds.ToString(CultureInfo.InvariantCulture)},size:{size.ToString(CultureInfo.InvariantCulture)}}});");
                        }
                    });
                }
                finally
                {
                    this._updatingUI = false;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the bins so later changes to the stream's array do not affect the script. A null
    /// input becomes 32 zeros. For example, [0.5, 1] produces "updateFFT([0.5,1]);" once the
    /// trailing comma is removed. _updatingFFT is cleared inside the dispatcher callback, which
    /// runs at Render priority.
    /// </summary>
    private async void UpdateFFT(float[] fft)
    {
        try
        {
            float[] fftData = new float[fft?.Length ?? FFT_BIN_COUNT];
            if (fft != null)
            {
                fft.CopyTo(fftData, 0);
            }

            if (this.HasBrowser() && this._playing && this._browser.CanExecuteJavascriptInMainFrame)
            {
                lock (this._mutex)
                {
                    if (!this._playing)
                        return;

                    this._updatingFFT = true;
                }
                string script = "updateFFT([";
                foreach (float f in fftData)
                {
                    script += f.ToString(CultureInfo.InvariantCulture);
                    script += ",";
                }
                script = script.Remove(script.Length - 1);
                script += "]);";

                await this._dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    if (this.HasVisibleBrowser())
                    {
                        this._browser.ExecuteScriptAsync(script);
                    }
                    this._updatingFFT = false;
                }));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ticks (1) or clears (0) the page's save checkbox. Invoke is synchronous and runs only when
    /// the browser is visible and able to execute scripts. Errors are dropped.
    /// </summary>
    private void setSaveState(bool state)
    {
        try
        {
            if (this.HasBrowser())
            {
                this._dispatcher.Invoke(new Action(() =>
                {
                    if (this.HasVisibleBrowser() && this._browser.CanExecuteJavascriptInMainFrame)
                    {
                        this._browser.ExecuteScriptAsync($"setSaveChkBox({((state) ? 1 : 0)});");
                    }
                }));
            }
        }
        catch
        {
        }
    }
    #endregion

    /// <summary>
    /// Static and shared by all instances. The SessionSwitch handler writes it and
    /// HasVisibleBrowser reads it.
    /// </summary>
    private static bool _sessionLocked = false;

    private IMeterModel _meter;
    /// <summary>
    /// Length of the zero array UpdateFFT uses when given null.
    /// </summary>
    private const int FFT_BIN_COUNT = 32;
    private LDChromiumWebBrowser _browser;
    /// <summary>
    /// Created by ProcessBytes on the first data of a session, then disposed and nulled by
    /// FinishStopping. Null means no audio has arrived in the current session.
    /// </summary>
    private LDAudioStream _audioStream;
    // NAudio 3 (the version served here) has no DirectSoundOut; its WaveOutEvent plays through the same Windows output.
    private IWavePlayer _player = new WaveOutEvent();
    private Dispatcher _dispatcher;
    private float _volume_dB;
	/// <summary>
	/// The shared run flag that every loop polls. Start sets it; Stop, FinishStopping and the
	/// chunked reader clear it.
	/// </summary>
	private bool _playing;
    private bool _save;
    private bool _dynamicRange;
    /// <summary>
    /// While true, an FFT update is in flight. The end-of-stream handler waits for it to clear.
    /// </summary>
    private bool _updatingFFT;
    private bool _updatingUI;
    /// <summary>
    /// Guards the _playing checks in the UI updates against the end-of-stream handler and the
    /// readers' cleanup.
    /// </summary>
    private object _mutex = new object();
    /// <summary>
    /// Open save file, or null. For WAV output the first 44 bytes are reserved for the header.
    /// </summary>
    private Stream _fs;
    /// <summary>
    /// Set from the legacy start reply. Used in the getaudiostream and endaudiostream calls.
    /// </summary>
    private uint _streamID;
    private HttpClient _client;
    private bool _allowMultiClientStreaming;
    private readonly ILogFile _generalLog;
}
