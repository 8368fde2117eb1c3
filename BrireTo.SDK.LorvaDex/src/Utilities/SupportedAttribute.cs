/*
 * Tags a field with a MeterType, exposed through Value for IFilterAttribute filtering. It can be
 * applied more than once per field, and Unknown is the default.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class SupportedAttribute : Attribute, IFilterAttribute<MeterType>
{
    public MeterType Value { get; }

    public SupportedAttribute(MeterType value = MeterType.Unknown)
    {
        Value = value;
    }
}
