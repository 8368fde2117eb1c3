using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ISlmMeterViewModel : IMeterViewModel, ISupportSD2Flash, IKeyGenOptionUpdate
{

    #region SMETER PROPERTIES

    float BatteryVoltage { get; set; }
    float ExternalVoltage { get; set; }
    float LPeak { get; set; }
    float SoundPressureLevel { get; set; }
    float Temperature { get; set; }

    //
    //Password required for ROUTE/SCHEDULE mode.
    //
    bool IsPasswordRequired { get; set; }


    //
    // the following are specific to 831 routine monitor
    //
    int EventNumber { get; set; }
    /// <summary>
    /// Event and meter times are 64-bit, so they are not limited to the 32-bit range of MeterEpoch.
    /// </summary>
    UInt64 EventTime { get; set; }
    float EventLevel { get; set; }
    UInt64 MeterTime { get; set; }

    //Preamp type
    string Preamp { get; set; }

    //Lock Mode 
    LockMode LockMode { get; set; }

    //
    // Meter mode - meter SLM mode value
    //
    InstrumentMode MeterMode { get; set; }

    //
    // Memory info
    //
    UInt32 FreeMemory { get; set; }
    UInt32 TotalMemory { get; set; }

    //
    // Memory time remaining in seconds
    //
    UInt32 TimeRemaining { get; set; }


    #endregion
}
