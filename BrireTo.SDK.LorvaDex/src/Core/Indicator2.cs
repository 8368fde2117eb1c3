using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// These flags are uint32 bits, kept separate from Indicator.
    /// </summary>
    [Flags]
    public enum Indicator2 : UInt32
    {
        None = 0x000000,

        CurrentMeasInProgress = 0x000001,    // TAG_MA_CURR_MEAS - Shelter indicator current measurement in progress
        CurrentMeasInterrupted = 0x000002,   // TAG_MA_CURR_MEAS - Shelter indicator current measurement was interrupted while running
        PTBConfigValid = 0x000004,

        PrinterGraphics = 0x000008,


        /// <summary>
        /// Two bits (0x20 and 0x40) together form a 2-bit agency code. 0x10 is not used in that
        /// code.
        /// </summary>
        ApprovalAgency0 = 0x000010,           // 00 == No approvals
        ApprovalAgency1 = 0x000020,           // 01 == HSE - Health and Safety Executive - GB
        ApprovalAgency2 = 0x000040,           // 10 == SAST - Scottish Association of Safety Councillors - GB
                                            // 11 == Future - reserved for future use

        Future39 = 0x000080,
        Future40 = 0x000100,
        Future41 = 0x000200,
        Future42 = 0x000400,
        Future43 = 0x000800,
        Future44 = 0x001000,
        Future45 = 0x002000,
        Future46 = 0x004000,
        Future47 = 0x008000,
        Future48 = 0x010000,
        Future49 = 0x020000,
        Future50 = 0x040000,
        Future51 = 0x080000,
        Future52 = 0x100000,
        Future53 = 0x200000,
        Future54 = 0x400000,
        Future55 = 0x800000,
        Future56 = 0x01000000,
        Future57 = 0x02000000,
        Future58 = 0x04000000,
        Future59 = 0x08000000,
        Future60 = 0x10000000,
        Future61 = 0x20000000,
        Future62 = 0x40000000,
        /// <summary>
        /// Bit 31 gives a negative value when converted to int32.
        /// </summary>
        Future63 = 0x80000000      //Last flag should not be set due to sign conversion issues
    }
}
