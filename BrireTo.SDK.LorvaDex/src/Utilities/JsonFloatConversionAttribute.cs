/*
 * Attribute read by JavascriptBridgeBase.ConvertValue for float array properties, supplying the
 * InvalidValue given to InvalidValueToNullConverter.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class JsonFloatConversionAttribute : Attribute
    {
        public double InvalidValue = -99.9;

    }
}
