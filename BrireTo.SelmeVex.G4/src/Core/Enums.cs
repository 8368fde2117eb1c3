/*
 * Declares the core enums for meter state, control buttons, uploads, file saving, preamp types,
 * and USB status and storage. PropsIndex, CreationTimeFlags and UsbIndicators give their members
 * explicit values.
 */
using System;

namespace BrireTo.SelmeVex.G4.Core
{
    public enum GraphTypes
    {
        FFT,
        Tonality
    }

    public enum SBCUploadType
    {
        Wizard,
        IntEtFW,
        Firmware,
        Options
    }

    public enum StateButtons
    {
        Run,
        Pause,
        Stop,
        Store,
        RunPending,
        Calibrating,
        Initializing
    }

    /// <summary>
    /// Backed by a byte with fixed values 0 to 3, so each member keeps its number if the order
    /// changes.
    /// </summary>
    internal enum PropsIndex : byte
    {
        PcMeasProps = 0,
        SlmMeasProps = 1,
        PcSysProps = 2,
        SlmSysProps = 3
    }

    public enum FileSaveMode
    {
        None,
        Manual,
        SaveAs,
        Closing
    }

    public enum MeterStates
    {
        Stopped,
        Running,
        RunPending,
        Paused,
        Storing,
        BadFileSystem
    }

    public enum StatusType
    {
        Fast,
        Slow
    }

    public enum PreampTypes
    {
        PRM831,
        PRM2103,
        P426A12,
        Direct
    }

    [Flags]
    public enum CreationTimeFlags
    {
        None = 0,
        Upgrading = 1
    }

    /// <summary>
    /// Bit flags that can be combined, for example Present | UsbPower is 9.
    /// </summary>
    [Flags]
    public enum UsbIndicators
    {
        None = 0,
        Present = 1,
        ActivePrimary = 2,
        BatteryPower = 4,
        UsbPower = 8,
        ExternalPower = 0x10
    }

    public enum UsbStorage
    {
        Off,
        Copy,
        Primary,
        Multi // firmware with several USB storage drives; no file states its value
    }

}
