using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    ///
    /// NOTE:  This is the same as DataSerializationType in the Firmware
    ///
    public enum DataType
    {
        Unknown = 0,
        Int,
        UInt,
        Float,
        FloatSeries,
        FloatWithFlags,
        String,
        ByteSeries,
        UIntSeries,
        Enumeration,
        UIntWithFlags,
        AnyDataSeries,
        B64String,
        /// <summary>The cloud-storage settings G4 sends; no file states its value, so it follows on.</summary>
        CloudStorage
    }
}
