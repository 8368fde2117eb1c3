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
        B64String
    }
}
