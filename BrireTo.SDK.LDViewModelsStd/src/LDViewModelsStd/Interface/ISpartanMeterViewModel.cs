/*
 * Generic view-model contract for Spartan-family meters, where T is the concrete
 * ISpartanMeterModel exposed as MyModel. On top of IMeterViewModel it mirrors model values as
 * settable properties (run time, dose, Leq, alert state) and adds an UpdateDfuModeCommand. It also
 * declares async meter operations for clock, settings, calibration, locking, notes, live or
 * minimal status updates, plot ranges and haptics. Most of these return a JObject or JArray.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

/// <summary>
/// T is covariant and limited to classes, so a view model for a more specific Spartan model type
/// can be used wherever one typed on a base ISpartanMeterModel is expected.
/// </summary>
public interface ISpartanMeterViewModel<out T> : IMeterViewModel, ISuspendable, 
    IKeyGenOptionUpdate, IMultiSelectFirmwareUpdate
    where T : class, ISpartanMeterModel
{
    #region ModelAsProps

    T MyModel { get; }

    int RunTime { get; set; }

    int Dose1Config { get; set; }
    int Dose1Mode { get; set; }

    int AlertState { get; set; }

    int Dose1Weight { get; set; }
    float Dose { get; set; }
    float ProjectedDose { get; set; }
    float Leq { get; set; }

    bool FormatCmdInProgress { get; set; }

    #endregion ModelAsProps

    #region DynamicCommands

    ReactiveCommand<Unit, Unit> UpdateDfuModeCommand { get; }

    #endregion DynamicCommands

    #region MethodsNeededSpartan

    Task<JObject> SetClock(int sinceEpoch);

    Task<JObject> SyncClock();

    Task<JObject> SetSettings(JObject newSettings);

    Task<JObject> GetSettings();

    /// <summary>
    /// When accept is omitted it is default(YesNo), the enum's zero value.
    /// </summary>
    Task<JObject> AcceptCal(YesNo accept = default);

    Task<JObject> StartCalCheck();

    Task<JObject> UpdateCalHistory(bool getAll);

    Task<JObject> GetLastCalibration();

    Task<JObject> CalibrateMeter();

    Task<JObject> LockMeter();

    Task<JObject> UnlockMeter();

    Task<JObject> GetAboutInfo();

    Task<JObject> AddNote(string noteText);

    Task<JArray> GetNotes();

    Task<JObject> StartLiveDataUpdates();

    Task<JObject> StartMinStatusUpdates();

    Task<JObject> StopLiveDataUpdates();

    Task<JObject> SetRunStateOption(int state);

    Task<JObject> DumpLocalFile(string fileName);

    Task<JObject> GetPlotMinMaxYVals();

    Task SetPlotMinMaxYVals(JObject vals);

    Task BuzzHaptics(bool longPress);

    #endregion MethodsNeededSpartan

    #region ModelsAsPropsSpartan

    bool IsSdCardInError { get; }
    bool IsSdCardPresent { get; }

    SpartanRunState RunMode { get; set; }


    /// <summary>
    /// Returns a [[345, 1234], [452, 2312], ...] format json array
    /// </summary>
    /// <returns></returns>
    Task<JArray> GetUnderrangeValues();

    /// <summary>
    /// Returns a [[345, 1234], [452, 2312], ...] format json array
    /// </summary>
    /// <returns></returns>
    Task<JArray> GetNoiseFloorValues();

    /// <summary>
    /// Returns a [[345, 1234], [452, 2312], ...] format json array
    /// </summary>
    /// <returns></returns>
    Task<JArray> GetPeakOverload();

    /// <summary>
    /// Return a [123, 452, ...] format json array
    /// </summary>
    /// <returns></returns>
    Task<JArray> GetNumTHRecs();

    #endregion ModelsAsPropsSpartan
}
