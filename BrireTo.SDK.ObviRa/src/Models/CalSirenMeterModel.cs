/*
 * Models a calibrator reached through an ILDConnection and keeps its reported values as
 * properties. The constructor starts an async initialization that awaits the base and then sets
 * the status function to "getPageStatus", and the factory hands out the instance only after that
 * task completes. Status pairs go through ExtractJsonProperty, which matches each key to a
 * CalCommand by name or number and writes the value to a property or to a slot of a four-slot
 * array; unknown keys go to the base. A firmware update takes two calls that share DriveLetter:
 * WaitForMassStorageModeAndDrive puts the calibrator into its bootloader and finds its new drive,
 * then UpdateMeterAsync copies the file onto that drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.ObviRa.Models;

/// <summary>
/// Model of the CalSiren calibrators. Their status carries the calibrator values under the names
/// of <see cref="CalCommand"/>; firmware goes onto the drive the calibrator shows in its
/// bootloader (mass storage) mode.
/// </summary>
public class CalSirenMeterModel : MeterModelBase, ICalSirenMeterModel
{
    /// <summary>Polls (100 ms apart) for the calibrator's drive to appear and report ready.</summary>
    private const int MassStorageDriveTries = 300;

    /// <summary>
    /// Set once by the constructor and exposed through the Initialization override, so
    /// FactoryInitializeAsync and other callers await the same task.
    /// </summary>
    private Task _initialization;
    private bool _isDisposed;

    private int _currentFreq;
    private int _currentLevel;
    private float _humidityTemp;
    private float _humidity;
    private float _pressureTemp;
    private float _pressure;
    private StabilityStatus _stabilityStatus;
    private ChargeState _chargeState;
    private int _rmsCount;

    /// <summary>
    /// Use this rather than the constructor alone to get a ready model, because the constructor
    /// returns before InitializeAsync has finished.
    /// </summary>
    public static Task<ICalSirenMeterModel> FactoryCreateAsync(ILDConnection conn, ILogProvider logProvider)
    {
        var instance = new CalSirenMeterModel(conn, logProvider);
        return instance.FactoryInitializeAsync();
    }

    private async Task<ICalSirenMeterModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        // The base setup has to finish before the status function name is set.
        await base.Initialization;
        StatusUpdateFunc = "getPageStatus";
    }

    public CalSirenMeterModel(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
    {
        // InitializeAsync runs only up to its first await here, and the rest completes later
        // through the stored task.
        _initialization = InitializeAsync();
    }

    #region Properties

    public int CurrentFreq { get => _currentFreq; set => this.RaiseAndSetIfChanged(ref _currentFreq, value); }
    public int CurrentLevel { get => _currentLevel; set => this.RaiseAndSetIfChanged(ref _currentLevel, value); }
    /// <summary>
    /// SensorStatus, CalGuid, DriveLevel, PowerMode, the date and lab strings, the arrays and
    /// DisplayTemp are plain auto-properties and raise no change notification, unlike the
    /// properties that use RaiseAndSetIfChanged.
    /// </summary>
    public SensorStatus SensorStatus { get; set; }
    public float HumidityTemp { get => _humidityTemp; set => this.RaiseAndSetIfChanged(ref _humidityTemp, value); }
    public float Humidity { get => _humidity; set => this.RaiseAndSetIfChanged(ref _humidity, value); }
    public float PressureTemp { get => _pressureTemp; set => this.RaiseAndSetIfChanged(ref _pressureTemp, value); }
    public float Pressure { get => _pressure; set => this.RaiseAndSetIfChanged(ref _pressure, value); }
    public string CalGuid { get; set; }
    public string DriveLevel { get; set; }
    public StabilityStatus StabilityStatus { get => _stabilityStatus; set => this.RaiseAndSetIfChanged(ref _stabilityStatus, value); }
    public PowerMode PowerMode { get; set; }
    public ChargeState ChargeState { get => _chargeState; set => this.RaiseAndSetIfChanged(ref _chargeState, value); }
    public int RmsCount { get => _rmsCount; set => this.RaiseAndSetIfChanged(ref _rmsCount, value); }
    public string MfgDate { get; set; }
    public string CalDate { get; set; }
    public string CertDate { get; set; }
    public string CertLab { get; set; }
    /// <summary>Drive levels in the order 1 kHz 114 dB, 1 kHz 94 dB, 250 Hz 114 dB, 250 Hz 94 dB.</summary>
    public int[] DriveFreqLevel { get; set; } = new int[4];
    /// <summary>RMS targets, same order as DriveFreqLevel.</summary>
    public float[] TargetFreqLevel { get; set; } = new float[4];
    public float RefTemp { get; set; }
    public float RefHumidity { get; set; }
    public float RefPressure { get; set; }
    /// <summary>Certified levels, same order as DriveFreqLevel.</summary>
    public float[] CertFreqLevel { get; set; } = new float[4];
    public DisplayTemp DisplayTemp { get; set; }

    /// <summary>Drive letter (or mount point) of the calibrator in mass storage mode.</summary>
    public string DriveLetter { get; set; }

    #endregion

    #region Status

    /// <summary>Status keys are CalCommand names (any case) or their numbers.</summary>
    public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
    {
        var value = pair.Value;
        // A null token is skipped, so the property keeps its previous value instead of being
        // cleared.
        if (value is null || value.Type == JTokenType.Null) return;

        CalCommand cmd;
        // A numeric key counts only if that number is a defined CalCommand. Any other key has its
        // spaces removed and is parsed by name ignoring case, so "humidity temp" matches
        // HumidityTemp.
        bool known = int.TryParse(pair.Key, out int code)
            ? Enum.IsDefined(typeof(CalCommand), cmd = (CalCommand)code)
            : Enum.TryParse(pair.Key.Replace(" ", ""), true, out cmd);

        if (!known)
        {
            // Keys that are not CalCommands fall through to the base model's handling.
            await base.ExtractJsonProperty(pair).ConfigureAwait(false);
            return;
        }

        // The explicit JToken casts throw when the token cannot convert, for example text that is
        // not a number for Freq. The catch logs such a key at Debug level and leaves the target
        // unchanged.
        try
        {
            string text = value.ToString();
            switch (cmd)
            {
                case CalCommand.Model: ModelName = text; break;
                case CalCommand.Serial: SerialNumber = text; break;
                case CalCommand.FwVer: FirmwareVersion = text; break;
                case CalCommand.HwVer: HardwareVersion = text; break;
                // The token is stored unchanged in BatteryPercent, with no scaling.
                case CalCommand.BattVolt: BatteryPercent = (float)value; break;
                case CalCommand.Freq: CurrentFreq = (int)value; break;
                case CalCommand.Level: CurrentLevel = (int)value; break;
                case CalCommand.Sensor: SensorStatus = (SensorStatus)(int)value; break;
                case CalCommand.HumidityTemp: HumidityTemp = (float)value; break;
                case CalCommand.Humidity: Humidity = (float)value; break;
                case CalCommand.PressureTemp: PressureTemp = (float)value; break;
                case CalCommand.Pressure: Pressure = (float)value; break;
                case CalCommand.Guid: CalGuid = text; break;
                case CalCommand.DriveLevel: DriveLevel = text; break;
                case CalCommand.Stability: StabilityStatus = (StabilityStatus)(int)value; break;
                case CalCommand.PowerMode: PowerMode = (PowerMode)(int)value; break;
                case CalCommand.ChargeState: ChargeState = (ChargeState)(int)value; break;
                case CalCommand.RmsCount: RmsCount = (int)value; break;
                case CalCommand.MfrDate: MfgDate = text; break;
                case CalCommand.CalDate: CalDate = text; break;
                case CalCommand.CertDate: CertDate = text; break;
                case CalCommand.CertLab: CertLab = text; break;
                // These cases write into the existing arrays in place, in the slot order given on
                // DriveFreqLevel: 0 is 1 kHz 114 dB and 3 is 250 Hz 94 dB.
                case CalCommand.DriveLevel1K114: DriveFreqLevel[0] = (int)value; break;
                case CalCommand.DriveLevel1K94: DriveFreqLevel[1] = (int)value; break;
                case CalCommand.DriveLevel250Hz114: DriveFreqLevel[2] = (int)value; break;
                case CalCommand.DriveLevel250Hz94: DriveFreqLevel[3] = (int)value; break;
                case CalCommand.RmsTarget1K114: TargetFreqLevel[0] = (float)value; break;
                case CalCommand.RmsTarget1K94: TargetFreqLevel[1] = (float)value; break;
                case CalCommand.RmsTarget250Hz114: TargetFreqLevel[2] = (float)value; break;
                case CalCommand.RmsTarget250Hz94: TargetFreqLevel[3] = (float)value; break;
                case CalCommand.RefTemp: RefTemp = (float)value; break;
                case CalCommand.RefHumidity: RefHumidity = (float)value; break;
                case CalCommand.RefPressure: RefPressure = (float)value; break;
                case CalCommand.CertLevel1K114: CertFreqLevel[0] = (float)value; break;
                case CalCommand.CertLevel1K94: CertFreqLevel[1] = (float)value; break;
                case CalCommand.CertLevel250Hz114: CertFreqLevel[2] = (float)value; break;
                case CalCommand.CertLevel250Hz94: CertFreqLevel[3] = (float)value; break;
                case CalCommand.TempDisplay: DisplayTemp = (DisplayTemp)(int)value; break;
            }
        }
        catch (Exception ex)
        {
            _logGeneral?.Write(LogLevel.Debug, () => $"{ModelKey}: cannot read {pair.Key}: {ex.Message}");
        }
    }

    /// <summary>The identity and certificate values of the calibrator, read from its page status.</summary>
    public async Task<JObject> GetAboutInfo()
    {
        // The refresh is awaited only so the properties are current before they are read below.
        // The disposable it returns is released at once.
        using (await RefreshStatus("getPageStatus").ConfigureAwait(false)) { }

        return new JObject
        {
            ["Model"] = ModelName,
            ["Serial Number"] = SerialNumber,
            ["Firmware Revision"] = FirmwareVersion,
            ["Hardware Revision"] = HardwareVersion,
            ["MFG Date"] = MfgDate,
            ["Cal Date"] = CalDate,
            ["Cert Date"] = CertDate,
            ["Cert Lab"] = CertLab
        };
    }

    #endregion

    #region Update through the mass storage drive

    /// <summary>
    /// Sends the calibrator into its bootloader and waits for the drive it then shows (a ready
    /// removable drive that was not there before).
    /// </summary>
    public async Task<JsonResponse> WaitForMassStorageModeAndDrive()
    {
        // The snapshot is taken before the bootloader command, so a drive that was already mounted
        // is never taken for the calibrator.
        var before = ReadyRemovableDrives();
        var result = await SendCommandAsync($"/sdk?func=cmd&op=send&message=S{(int)CalCommand.Bootloader}=1").ConfigureAwait(false)
            ?? new JsonResponse();
        // If the command fails, its response is returned as it is and no polling takes place.
        if (!result.Success) return result;

        // Cleared so that a drive found by an earlier call is not reused. The loop stops at the
        // first new drive.
        DriveLetter = null;
        // At 300 tries with a 100 ms delay after each miss, the wait is about 30 seconds plus the
        // time each enumeration takes.
        for (int tries = 0; DriveLetter is null && tries < MassStorageDriveTries; tries++)
        {
            // If more than one new drive appears, the first name listed is taken.
            DriveLetter = ReadyRemovableDrives().Except(before).FirstOrDefault();
            if (DriveLetter is null)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        // A timeout turns the successful command response into a failure with a not-found error.
        if (DriveLetter is null)
        {
            result.Success = false;
            result.Error = LDError.IoErrorDeviceNotFound;
            result.ErrorMsg = Resources.GIDS_UnableToAssignDriveLetter;
        }
        return result;
    }

    private static List<string> ReadyRemovableDrives()
    {
        try
        {
            // IsReady leaves out drives that are still mounting, so a drive is picked up only once
            // it can be written.
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).Select(d => d.Name).ToList();
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
            // A failed enumeration counts as no drives, so the polling loop just tries again on
            // its next pass.
            return new List<string>();
        }
    }

    public Task<JsonResponse> CopyFileToMassStorageDrive(string fileName, string outputFilename)
    {
        var result = new JsonResponse();
        try
        {
            // DriveLetter must already be set by WaitForMassStorageModeAndDrive. Otherwise the
            // call fails with the same not-found error and copies nothing.
            if (string.IsNullOrEmpty(DriveLetter))
            {
                result.Success = false;
                result.Error = LDError.IoErrorDeviceNotFound;
                result.ErrorMsg = Resources.GIDS_UnableToAssignDriveLetter;
            }
            else
            {
                // Only the file name part of outputFilename is kept, and an existing file is
                // overwritten. For example, C:\fw\cal.bin with drive E:\ becomes E:\cal.bin.
                File.Copy(fileName, Path.Combine(DriveLetter, Path.GetFileName(outputFilename)), true);
                result.Success = true;
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = LDError.IoErrorFailedWrite;
            result.ErrorMsg = ex.ToFullExceptionString();
        }
        // The copy runs synchronously, and the result is wrapped in a task that has already
        // completed.
        return Task.FromResult(result);
    }

    /// <summary>Copies the update file onto the drive found by WaitForMassStorageModeAndDrive.</summary>
    public async Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, CancellationToken token)
    {
        if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException(nameof(fileName), Resources.GIDS_CannotBeNullOrEmpty);
        // The token is checked only once before the copy starts, so the copy itself cannot be
        // cancelled.
        token.ThrowIfCancellationRequested();

        // FileInfo.Length throws for a missing file before any progress is reported. The size is
        // cast to int only for the progress values.
        long total = new FileInfo(fileName).Length;
        // Progress is reported only at 0 and, on success, at 100. Nothing is reported in between.
        OnUpdateProgress(this, new ProgressEventArgs(Resources.GIDS_uploadingFile, 0, 0, (int)total));
        // fileName is passed as both source and output name, so the file keeps its own name on the
        // drive.
        var result = await CopyFileToMassStorageDrive(fileName, fileName).ConfigureAwait(false);
        if (result.Success)
        {
            OnUpdateProgress(this, new ProgressEventArgs(Resources.GIDS_uploadingFile, 100, (int)total, (int)total));
        }
        return result;
    }

    #endregion

    #region IDispose

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    protected override void Dispose(bool disposing)
    {
        // The base Dispose runs in the finally block, so it still runs even if the change
        // notification for IsDisposed throws.
        try
        {
            IsDisposed = true;
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    #endregion
}
