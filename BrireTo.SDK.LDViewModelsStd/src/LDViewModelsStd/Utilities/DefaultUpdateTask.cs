/*
 * Describes meter update work and the progress it reports. A DefaultUpdateTask pairs a meter model
 * with a file path and an UpdateFileType, all fixed at construction, while its UseLegacy,
 * UseDownloader and IsMultiSelect flags stay settable and default to false. Progress travels as an
 * UpdateProgress, wrapped in UpdateProgressChangedEventArgs, and carries an UpdateStatus step, an
 * optional result text and that text's UpdateResultType. FirmwareSdUpdateTask is the firmware
 * variant with an extra AuthRequired flag.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

/// <summary>
/// Steps an 831C update reports through UpdateMeter.ProgressChanged, in the order they occur.
/// </summary>
public enum UpdateStatus
{
    /// <summary>
    /// NotReady is the value 0, so a new UpdateProgress reports NotReady until a step is assigned.
    /// </summary>
    NotReady,
    Begin,
    SubBeginDownload,
    SubDownloadSuccess,
    SubDownloadFail,
    SubBeginStartComm,
    SubBeginStopLogging,
    SubEndStopLogging,
    SubBeginAuthentication,
    SubEndAuthentication,
    SubBeginTransaction,
    SubTransferFile,
    SubSuccessTransferFile,
    SubEndTransaction,
    WaitingDisconnect,
    WaitingReconnect,
    Success,
    Fail,
    AttemptRecovery,
    RecoveryConnectAttempt,
    RecoveryConnectSuccess,
    RecoveryConnectFail
}

public enum UpdateResultType { None, Warning, Error }

public enum UpdateResult { None, Success, Fail }

public enum UpdateUiResult { None, Success, Fail }

public class UpdateProgress
{
    public UpdateStatus UpdateStatus { get; set; }
    /// <summary>
    /// Free text about the outcome; it is null until a step supplies one, and UpdateResultType
    /// gives its severity (None by default).
    /// </summary>
    public string? UpdateResult { get; set; }
    public UpdateResultType UpdateResultType { get; set; }
}

public class UpdateProgressChangedEventArgs(UpdateProgress progress) : EventArgs
{
    public UpdateProgress UpdateProgress { get; } = progress;
}

/// <summary>
/// One update step for a meter: the file to send and the kind of upload it is. The Get* factories
/// name each upload kind the 831C takes; UpdateMeter.BackgroundUpdateAsync runs the step.
/// </summary>
public class DefaultUpdateTask(IMeterModel model, string filePath, UpdateFileType fileType)
{
    public IMeterModel Model { get; } = model;
    public string FilePath { get; } = filePath;
    public UpdateFileType FileType { get; } = fileType;
    /// <summary>
    /// These flags default to false and, unlike the three get-only values above, can be changed
    /// after construction.
    /// </summary>
    public bool UseLegacy { get; set; }
    public bool UseDownloader { get; set; }
    public bool IsMultiSelect { get; set; }

    public static DefaultUpdateTask GetUpdateFirmware(IMeterModel m, string f) => new(m, f, UpdateFileType.M831CFirmware);
    public static DefaultUpdateTask GetUpdateOptions(IMeterModel m, string f) => new(m, f, UpdateFileType.M831COptions);
    /// <summary>
    /// Key generation uploads go as an options file, the same type that GetUpdateOptions uses.
    /// </summary>
    public static DefaultUpdateTask GetSetKeyGen(IMeterModel m, string f) => new(m, f, UpdateFileType.M831COptions);
    public static DefaultUpdateTask GetUpdateAnalogTransfer(IMeterModel m, string f) => new(m, f, UpdateFileType.AnalogTransfer);
    public static DefaultUpdateTask GetUpdateEula(IMeterModel m, string f) => new(m, f, UpdateFileType.Eula);
    public static DefaultUpdateTask GetUpdateAudioReportMemory(IMeterModel m, string f) => new(m, f, UpdateFileType.AudioReportMemory);
    public static DefaultUpdateTask GetUpdateNr831Support(IMeterModel m, string f) => new(m, f, UpdateFileType.Nr831Support);
    public static DefaultUpdateTask GetUpdatePowerReset(IMeterModel m, string f) => new(m, f, UpdateFileType.PowerReset);
    /// <summary>
    /// GetUpdateSlm and GetUpdateIntEt give the same IntEtFirmware type.
    /// </summary>
    public static DefaultUpdateTask GetUpdateSlm(IMeterModel m, string f) => new(m, f, UpdateFileType.IntEtFirmware);
    public static DefaultUpdateTask GetUpdateIntEt(IMeterModel m, string f) => new(m, f, UpdateFileType.IntEtFirmware);
    public static DefaultUpdateTask GetUpdateSp130(IMeterModel m, string f) => new(m, f, UpdateFileType.Sp130);
    public static DefaultUpdateTask GetUpdateShortReportAndOutputFifoFiles(IMeterModel m, string f) => new(m, f, UpdateFileType.ShortRepAndTOF);
    public static DefaultUpdateTask GetUpdateLanguage(IMeterModel m, string f) => new(m, f, UpdateFileType.Language);
    /// <summary>
    /// Returns the derived type so the caller can set AuthRequired; its file type is always
    /// M831CFirmware.
    /// </summary>
    public static FirmwareSdUpdateTask GetUpdateFirmwareViaSd(IMeterModel m, string f) => new(m, f);
}

/// <summary>
/// Firmware sent by way of the meter's SD card (modem links).
/// </summary>
public class FirmwareSdUpdateTask(IMeterModel model, string filePath) : DefaultUpdateTask(model, filePath, UpdateFileType.M831CFirmware)
{
    /// <summary>
    /// False until the caller sets it after construction.
    /// </summary>
    public bool AuthRequired { get; set; }
}
