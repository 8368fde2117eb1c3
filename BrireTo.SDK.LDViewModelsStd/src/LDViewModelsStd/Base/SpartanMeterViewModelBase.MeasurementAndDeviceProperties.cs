using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using ReactiveUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.Base
    {

    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase,
        BrireTo.SDK.LDViewModelsStd.Interface.ISpartanMeterViewModel,
        BrireTo.SDK.LDViewModelsStd.Interface.IMeterViewModel,
        BrireTo.SDK.LDViewModelsStd.Interface.ITabViewModel,
        BrireTo.SDK.LorvaDex.Interface.IAsyncInitialization,
        BrireTo.SDK.LDViewModelsStd.Interface.ITabInfoPanel,
        BrireTo.SDK.LDViewModelsStd.Interface.IHasFiles,
        BrireTo.SDK.LorvaDex.Interface.ILegacyCompliant,
        IDisposable,
        BrireTo.SDK.LDViewModelsStd.Interface.ISupportMultiSelect,
        BrireTo.SDK.LDViewModelsStd.Interface.ISupportBrowser,
        BrireTo.SDK.LDViewModelsStd.Interface.IShowMessage,
        IActivatableViewModel,
        BrireTo.SDK.LDViewModelsStd.Interface.IUseUpdateMeterDialog,
        BrireTo.SDK.LDViewModelsStd.Interface.IUpdateProgress,
        BrireTo.SDK.LDViewModelsStd.Interface.IVersionSupport,
        BrireTo.SDK.LDViewModelsStd.Interface.ICommonMeterCommand,
        BrireTo.SDK.LorvaDex.Interface.IAgencySupport,
        BrireTo.SDK.LorvaDex.Interface.ISuspendable,
        BrireTo.SDK.LDViewModelsStd.Interface.IKeyGenOptionUpdate,
        BrireTo.SDK.LDViewModelsStd.Interface.IMultiSelectFirmwareUpdate
        {
        /// <summary>
        /// TAI min timestamp in OBA (2)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TAIMin { get { return _tAIMin; } set { this.RaiseAndSetIfChanged(ref _tAIMin, value); } }
        /// <summary>
        /// LAI max in OBA (0)
        /// </summary>
        [KoObservableWithUnitsAttribute(units="dB")]
        public float LAIMax { get { return _lAIMax; } set { this.RaiseAndSetIfChanged(ref _lAIMax, value); } }
        /// <summary>
        /// TAI max timestamp in OBA (3)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TAIMax { get { return _tAIMax; } set { this.RaiseAndSetIfChanged(ref _tAIMax, value); } }
        /// <summary>
        /// LCF min in OBA (1)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LCFMin { get { return _lCFMin; } set { this.RaiseAndSetIfChanged(ref _lCFMin, value); } }
        /// <summary>
        /// TCF min timestamp in OBA (4)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TCFMin { get { return _tCFMin; } set { this.RaiseAndSetIfChanged(ref _tCFMin, value); } }
        /// <summary>
        /// LCF max in OBA (2)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LCFMax { get { return _lCFMax; } set { this.RaiseAndSetIfChanged(ref _lCFMax, value); } }
        /// <summary>
        /// TCF max timestamp in OBA (5)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TCFMax { get { return _tCFMax; } set { this.RaiseAndSetIfChanged(ref _tCFMax, value); } }
        /// <summary>
        /// LCI min in OBA (3)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LCIMin { get { return _lCIMin; } set { this.RaiseAndSetIfChanged(ref _lCIMin, value); } }
        /// <summary>
        /// TCI min timestamp in OBA (6)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TCIMin { get { return _tCIMin; } set { this.RaiseAndSetIfChanged(ref _tCIMin, value); } }
        /// <summary>
        /// LCI max in OBA (4)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LCIMax { get { return _lCIMax; } set { this.RaiseAndSetIfChanged(ref _lCIMax, value); } }
        /// <summary>
        /// TCI max timestamp in OBA (7)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TCIMax { get { return _tCIMax; } set { this.RaiseAndSetIfChanged(ref _tCIMax, value); } }
        /// <summary>
        /// LZI min in OBA (5)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LZIMin { get { return _lZIMin; } set { this.RaiseAndSetIfChanged(ref _lZIMin, value); } }
        /// <summary>
        /// TZI min timestamp in OBA (8)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TZIMin { get { return _tZIMin; } set { this.RaiseAndSetIfChanged(ref _tZIMin, value); } }
        /// <summary>
        /// LZI max in OBA (6)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LZIMax { get { return _lZIMax; } set { this.RaiseAndSetIfChanged(ref _lZIMax, value); } }
        /// <summary>
        /// TZI max timestamp in OBA (9)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TZIMax { get { return _tZIMax; } set { this.RaiseAndSetIfChanged(ref _tZIMax, value); } }
        /// <summary>
        /// LZF min in OBA (7)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LZFMin { get { return _lZFMin; } set { this.RaiseAndSetIfChanged(ref _lZFMin, value); } }
        /// <summary>
        /// TZF min timestamp in OBA (10)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TZFMin { get { return _tZFMin; } set { this.RaiseAndSetIfChanged(ref _tZFMin, value); } }
        /// <summary>
        /// LZF max in OBA (8)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LZFMax { get { return _lZFMax; } set { this.RaiseAndSetIfChanged(ref _lZFMax, value); } }
        /// <summary>
        /// TZF max timestamp in OBA (11)
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dtFormat")]
        public uint TZFMax { get { return _tZFMax; } set { this.RaiseAndSetIfChanged(ref _tZFMax, value); } }
        /// <summary>
        /// Exceedance 1 duration in OBA (14), time in milliseconds 
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int ExcdDurSpl1 { get { return _excdDurSpl1; } set { this.RaiseAndSetIfChanged(ref _excdDurSpl1, value); } }
        /// <summary>
        /// Exceedance 1 count in OBA (8)
        /// </summary>
        public int ExcdCountSpl1 { get { return _excdCountSpl1; } set { this.RaiseAndSetIfChanged(ref _excdCountSpl1, value); } }
        /// <summary>
        /// Exceedance 2 count in OBA (9)
        /// </summary>
        public int ExcdCountSpl2 { get { return _excdCountSpl2; } set { this.RaiseAndSetIfChanged(ref _excdCountSpl2, value); } }
        /// <summary>
        /// Exceedance 2 duration in OBA (15),time in milliseconds 
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int ExcdDurSpl2 { get { return _excdDurSpl2; } set { this.RaiseAndSetIfChanged(ref _excdDurSpl2, value); } }
        /// <summary>
        /// Peak exceedance 1 count in OBA (10)
        /// </summary>
        public int ExcdCountPeak1 { get { return _excdCountPeak1; } set { this.RaiseAndSetIfChanged(ref _excdCountPeak1, value); } }
        /// <summary>
        /// Peak exceedance 1 duration in OBA (16), time in milliseconds 
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int ExcdDurPeak1 { get { return _excdDurPeak1; } set { this.RaiseAndSetIfChanged(ref _excdDurPeak1, value); } }
        /// <summary>
        /// Peak exceedance 2 count in OBA (11)
        /// </summary>
        public int ExcdCountPeak2 { get { return _excdCountPeak2; } set { this.RaiseAndSetIfChanged(ref _excdCountPeak2, value); } }
        /// <summary>
        /// Peak exceedance 2 duration in OBA (17), time in milliseconds 
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int ExcdDurPeak2 { get { return _excdDurPeak2; } set { this.RaiseAndSetIfChanged(ref _excdDurPeak2, value); } }
        /// <summary>
        /// Peak exceedance 3 count in OBA (12)
        /// </summary>
        public int ExcdCountPeak3 { get { return _excdCountPeak3; } set { this.RaiseAndSetIfChanged(ref _excdCountPeak3, value); } }
        /// <summary>
        /// Peak exceedance 3 duration in OBA (18), time in milliseconds 
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int ExcdDurPeak3 { get { return _excdDurPeak3; } set { this.RaiseAndSetIfChanged(ref _excdDurPeak3, value); } }
        /// <summary>
        /// SEL in OBA (ObaIndexes.eIndexOverallSELLevel=19)
        /// </summary>        
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float SEL { get { return _sEL; } set { this.RaiseAndSetIfChanged(ref _sEL, value); } }
        /// <summary>
        /// SEL Pa2hr in OBA (20)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "Pa<sup>2</sup>h")]
        public float SELPa2h { get { return _sELPa2h; } set { this.RaiseAndSetIfChanged(ref _sELPa2h, value); } }
        /// <summary>
        /// SEL8 Pa2hr in OBA (21)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "Pa<sup>2</sup>h")]
        public float SEL8Pa2h { get { return _sEL8Pa2h; } set { this.RaiseAndSetIfChanged(ref _sEL8Pa2h, value); } }
        /// <summary>
        /// SEL40 Pa2hr in OBA (22)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "Pa<sup>2</sup>h")]
        public float SEL40Pa2h { get { return _sEL40Pa2h; } set { this.RaiseAndSetIfChanged(ref _sEL40Pa2h, value); } }
        /// <summary>
        /// SEL Pa2s in OBA (23)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "Pa<sup>2</sup>s")]
        public float SELPa2s { get { return _sELPa2s; } set { this.RaiseAndSetIfChanged(ref _sELPa2s, value); } }
        /// <summary>
        /// SEL8 Pa2s in OBA (24)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "Pa<sup>2</sup>s")]
        public float SEL8Pa2s { get { return _sEL8Pa2s; } set { this.RaiseAndSetIfChanged(ref _sEL8Pa2s, value); } }
        /// <summary>
        /// SEL40 Pa2s in OBA (25)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "Pa<sup>2</sup>s")]
        public float SEL40Pa2s { get { return _sEL40Pa2s; } set { this.RaiseAndSetIfChanged(ref _sEL40Pa2s, value); } }
        /// <summary>
        /// RaiseAndSetIfChanged compares arrays by reference, so writing into the existing array
        /// raises no change; assign a new array for bound views to update. This holds for all four
        /// band arrays below.
        /// </summary>
        [KoObservableArray()]
        public float[] ObaLiveLeq { get { return _obaLiveLeq; } set { this.RaiseAndSetIfChanged(ref _obaLiveLeq, value); } }
        /// <summary>
        /// Measured band levels, kept separate from the live array so that a live update never
        /// overwrites the measured values.
        /// </summary>
        [KoObservableArray()]
        public float[] ObaMeasLeq { get { return _obaMeasLeq; } set { this.RaiseAndSetIfChanged(ref _obaMeasLeq, value); } }
        /// <summary>
        /// Per-band maximum levels. Like the other band arrays, this is replaced as a whole rather
        /// than edited in place.
        /// </summary>
        [KoObservableArray()]
        public float[] ObaLMax { get { return _obaLMax; } set { this.RaiseAndSetIfChanged(ref _obaLMax, value); } }
        /// <summary>
        /// Per-band minimum levels. Views should read it alongside ObaLMax, because each array is
        /// replaced on its own and the two can briefly come from different updates.
        /// </summary>
        [KoObservableArray()]
        public float[] ObaLMin { get { return _obaLMin; } set { this.RaiseAndSetIfChanged(ref _obaLMin, value); } }
        /// <summary>
        /// Carries no units attribute, so views show the raw float with no scaling or label.
        /// </summary>
        public float MeterAvgCurrent { get { return _meterAvgCurrent; } set { this.RaiseAndSetIfChanged(ref _meterAvgCurrent, value); } }
        /// <summary>
        /// Raises a change only when the new float differs from the stored one, so repeating a
        /// reading sends no notification.
        /// </summary>
        public float MeterCurrent { get { return _meterCurrent; } set { this.RaiseAndSetIfChanged(ref _meterCurrent, value); } }
        /// <summary>
        /// Shown as a plain float with no units attribute, so any percent or capacity label must
        /// come from the view.
        /// </summary>
        public float BatteryCap { get { return _batteryCap; } set { this.RaiseAndSetIfChanged(ref _batteryCap, value); } }
        /// <summary>
        /// Plain count with no formatting attribute; zero is shown as zero.
        /// </summary>
        public int CalHistoryNumber { get { return _calHistoryNumber; } set { this.RaiseAndSetIfChanged(ref _calHistoryNumber, value); } }
        /// <summary>
        /// Plain count with no formatting attribute; zero is shown as zero.
        /// </summary>
        public int StoredCalRecords { get { return _storedCalRecords; } set { this.RaiseAndSetIfChanged(ref _storedCalRecords, value); } }
        /// <summary>
        /// Stored as an int and turned into a date only by the attribute's "dFormat" format, so the
        /// int must hold the encoding that format expects.
        /// </summary>
        [KoObservableDateTimeAttribute(format = "dFormat")]
        public int TimerNextEventDate { get { return _timerNextEventDate; } set { this.RaiseAndSetIfChanged(ref _timerNextEventDate, value); } }
        /// <summary>
        /// Stored as an int and formatted by the literal pattern given in the attribute, not by a
        /// named format like the other timestamps.
        /// </summary>
        [KoObservableDateTimeAttribute(format = "'HH:mm:ss'")]
        public int TimeNextEventTime { get { return _timeNextEventTime; } set { this.RaiseAndSetIfChanged(ref _timeNextEventTime, value); } }
        
        /// <summary>
        /// Formatted with the same "tsFormat" duration format as the exceedance durations, so it
        /// must use the same time unit as they do.
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int MeasTimerRem { get { return _measTimerRem; } set { this.RaiseAndSetIfChanged(ref _measTimerRem, value); } }
        /// <summary>
        /// SL1 Unit indicator (0 is dBA) in DEB 8.035
        /// </summary>
        public string Alarm1Units { get { return _alarm1Units; } set { this.RaiseAndSetIfChanged(ref _alarm1Units, value); } }
        /// <summary>
        /// SL2 Unit indicator(0 is dBA) in DEB 8.035
        /// </summary>
        public string Alarm2Units { get { return _alarm2Units; } set { this.RaiseAndSetIfChanged(ref _alarm2Units, value); } }
        /// <summary>
        /// Free-form string, so any LED state text is shown exactly as received.
        /// </summary>
        public string Alarm1LED { get { return _alarm1LED; } set { this.RaiseAndSetIfChanged(ref _alarm1LED, value); } }
        /// <summary>
        /// Free-form string, handled the same way as Alarm1LED.
        /// </summary>
        public string Alarm2LED { get { return _alarm2LED; } set { this.RaiseAndSetIfChanged(ref _alarm2LED, value); } }
        /// <summary>
        /// Unsigned bit map of error flags in DEB 143
        /// </summary>
        public int ErrorFlags { get { return _errorFlags; } set { this.RaiseAndSetIfChanged(ref _errorFlags, value); } }
        /// <summary>
        /// XYZ current accelerometer data in DEB 255
        /// </summary>
        public string AccelData { get { return _accelData; } set { this.RaiseAndSetIfChanged(ref _accelData, value); } }
        /// <summary>
        /// Unsigned Bit map of Indicators displayed on meter in DEB 337
        /// </summary>
        public uint Indicators { get { return _indicators; } set { this.RaiseAndSetIfChanged(ref _indicators, value); } }

        /// <summary>
        /// Number of files to be downloaded from meter count in DEB 269
        /// </summary>
        public int FileCount { get { return _fileCount; } set { this.RaiseAndSetIfChanged(ref _fileCount, value); } }
        /// <summary>
        /// Temperature in Celsius in DEB 768
        /// </summary>
        public float Temperature { get { return _temperature; } set { this.RaiseAndSetIfChanged(ref _temperature, value); } }
        /// <summary>
        /// List of files to download dictionaries with keys: "id","time","size"
        /// </summary>
        public JArray FileList { get { return _fileList; } set { this.RaiseAndSetIfChanged(ref _fileList, value); } }
        /// <summary>
        /// Firmware version string in DEB 897
        /// </summary>
        public string FwVer { get { return _fwVersion; } set { this.RaiseAndSetIfChanged(ref _fwVersion, value); } }
        /// <summary>
        /// Bluetooth Firmware version string in DEB 898
        /// </summary>
        public string BleFwVer { get { return _bleFwVersion; } set { this.RaiseAndSetIfChanged(ref _bleFwVersion, value); } }
        /// <summary>
        /// Certification date yyyymmdd in DEB 899
        /// </summary>
        public string CertDate { get { return _certDate; } set { this.RaiseAndSetIfChanged(ref _certDate, value); } }
        /// <summary>
        /// Manufacture date yyyymmdd in DEB 900
        /// </summary>
        public string MfgDate { get { return _mfgDate; } set { this.RaiseAndSetIfChanged(ref _mfgDate, value); } }
        /// <summary>
        /// Serial number in DEB 901
        /// </summary>
        public string SerialNumber { get { return _serial; } set { this.RaiseAndSetIfChanged(ref _serial, value); } }
        /// <summary>
        /// LDN in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDN=27)
        /// </summary>        
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDN { get { return _ldn; } set { this.RaiseAndSetIfChanged(ref _ldn, value); } }
        /// <summary>
        /// LDN Day in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDN_Day=31)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDN_Day { get { return _ldn_day; } set { this.RaiseAndSetIfChanged(ref _ldn_day, value); } }
        /// <summary>
        /// LDN Night in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDN_Night=32)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDN_Night { get { return _ldn_night; } set { this.RaiseAndSetIfChanged(ref _ldn_night, value); } }
        /// <summary>
        /// LDEN in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDEN=28)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDEN { get { return _lden; } set { this.RaiseAndSetIfChanged(ref _lden, value); } }
        /// <summary>
        /// LDEN Day in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDEN_Day=33)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDEN_Day { get { return _lden_day; } set { this.RaiseAndSetIfChanged(ref _lden_day, value); } }
        /// <summary>
        /// LDEN Evening in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDEN_Evening=34)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDEN_Evening { get { return _lden_evening; } set { this.RaiseAndSetIfChanged(ref _lden_evening, value); } }
        /// <summary>
        /// LDEN Night in OBA (ObaIndexes.eIndexHourlyNoiseLoadRating_LDEN_Night=35)
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB")]
        public float LDEN_Night { get { return _lden_night; } set { this.RaiseAndSetIfChanged(ref _lden_night, value); } }
        /// <summary>
        /// LN 1 percentail in OBA (ObaIndexes.eIndexLN_1Percentile=36) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB", limitSource = "LnRange")]
        public float LnPercent1 { get { return _lnPercent1; } set { this.RaiseAndSetIfChanged(ref _lnPercent1, value); } }
        /// <summary>
        /// LN 2 percentail in OBA (ObaIndexes.eIndexLN_10Percentile=37) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB", limitSource = "LnRange")]
        public float LnPercent2 { get { return _lnPercent2; } set { this.RaiseAndSetIfChanged(ref _lnPercent2, value); } }
        /// <summary>
        /// LN 3 percentail in OBA (ObaIndexes.eIndexLN_50Percentile=38) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB", limitSource = "LnRange")]
        public float LnPercent3 { get { return _lnPercent3; } set { this.RaiseAndSetIfChanged(ref _lnPercent3, value); } }
        /// <summary>
        /// LN 4 percentail in OBA (ObaIndexes.eIndexLN_90Percentile=39) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB", limitSource = "LnRange")]
        public float LnPercent4 { get { return _lnPercent4; } set { this.RaiseAndSetIfChanged(ref _lnPercent4, value); } }
        /// <summary>
        /// LN 5 percentail in OBA (ObaIndexes.eIndexLN_95Percentile=40) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB", limitSource = "LnRange")]
        public float LnPercent5 { get { return _lnPercent5; } set { this.RaiseAndSetIfChanged(ref _lnPercent5, value); } }
        /// <summary>
        /// LN 6 percentil in OBA (ObaIndexes.eIndexLN_99Percentile=41) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "dB", limitSource = "LnRange")]
        public float LnPercent6 { get { return _lnPercent6; } set { this.RaiseAndSetIfChanged(ref _lnPercent6, value); } }
        /// <summary>
        /// Overload duration in OBA (44) 
        /// </summary>
        [KoObservableDurationAttribute(format = "tsFormat")]
        public int OverloadDuration { get { return _overloadDuration; } set { this.RaiseAndSetIfChanged(ref _overloadDuration, value); } }
        /// <summary>
        /// Overload count in OBA (42) 
        /// </summary>
        public int OverloadCount { get { return _overloadCount; } set { this.RaiseAndSetIfChanged(ref _overloadCount, value); } }
        /// <summary>
        /// Overload percent runtime in OBA (43) 
        /// </summary>
        [KoObservableWithUnitsAttribute(units = "%")]
        public float OverloadPercentRuntime { get { return _overloadPercentRuntime; } set { this.RaiseAndSetIfChanged(ref _overloadPercentRuntime, value); } }
        /// <summary>
        /// the data returned by the OBA request for overall graph data.  Start  index = OverallGraphStart
        /// </summary>
        [KoObservableArray, JsonFloatConversionAttribute]
        public float[] OverallGraphData { get { return _overallGraphData; } set { this.RaiseAndSetIfChanged(ref _overallGraphData, value); } }
        /// <summary>
        /// the data returned by the OBA request for recent measurement graph data.  Start  index = LiveGraphStart
        /// </summary>
        [KoObservableArray, JsonFloatConversionAttribute]
        public float[] LiveGraphData { get { return _liveGraphData; } set { this.RaiseAndSetIfChanged(ref _liveGraphData, value); } }

        /// <summary>
        /// Read-only override. This getter never raises a change notification itself.
        /// </summary>
        public override string InfoBlock1
            {
            // Runs on every read, so it always reflects the current backing object.
            get 
                { 
                // Returns null, not an empty string, while no info block is set, so bound views
                // must allow for null.
                return _infoBlock1?.Value; 
                } 
            }
        /// <summary>
        /// Read-only override built the same way as InfoBlock1.
        /// </summary>
        public override string InfoBlock2
            {
            // Runs on every read and never caches.
            get 
                { 
                // Returns null while no info block is set.
                return _infoBlock2?.Value; 
                } 
            }

        
       
        }
    }
