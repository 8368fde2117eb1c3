/*
 * Groups MeterType values into meter families and decides which ones are supported and which may
 * take TCP-based features. Model string conversions are passed straight to TaldeFen. It also
 * decides whether a DownloadEvent trigger turns on download when a connection is made. Generic
 * flag helpers cast raw integers to an enum through dynamic dispatch. IsDefined looks values up in
 * a set of each enum's named values, built once per enum type.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Extension;

using Core;
using static Legacy.MeterType;
using Legacy;
using Utilities;
using Newtonsoft.Json.Linq;

public static class EnumExtensions
{
    public static string GetFullModelString(this MeterType type) => TaldeFen.GetFullModelString(type);

    public static string GetModelFromMeterType(this MeterType type) => TaldeFen.GetModelFromMeterType(type);

    public static MeterType GetMeterTypeFromModel(this string model) => TaldeFen.GetMeterTypeFromModel(model);

    public static bool Is730(this MeterType type)
    {
        return M730IS == type || M730 == type || MWD730 == type;
    }

    public static bool IsSpartanX21(this MeterType type)
    {
        return M821 == type || M721 == type;
    }

    public static bool IsSoundExpertX21(this MeterType type)
    {
        return M821SE == type || M721SE == type || Pro616 == type;
    }

    public static bool IsX21(this MeterType type)
    {
        return type.IsSpartanX21() || type.IsSoundExpertX21();
    }

    public static bool IsLegacyLxT(this MeterType type)
    {
        return LxT == type || LxTse == type;
    }

    /// <summary>
    /// Only M831 and M831C count here; HVM200 does not.
    /// </summary>
    public static bool IsFullSlm(this MeterType type)
    {
        return M831 == type || M831C == type;
    }

    public static bool SupportsOfflineView(this MeterType type)
    {
        return type.Is730() || type.IsX21();
    }

    public static bool IsSupported(this MeterType type)
    {
        // Because this starts as true, a type with no case below, Unknown for example, is also
        // reported as supported. Only HVM100 gives false.
        bool supported = true;

        switch (type)
        {
            case LxT:
            case LxTse:

            case M831:
            case HVM200:
            case M831C:

            case M730:
            case M730IS:
            case MWD730:

            case M821:
            case M721:
            case M821SE:
            case M721SE:

            case MCAL1150:
            case MCAL1200:
            case MCAL1250:
            case Pro616:
                supported = true;
                break;

            case HVM100:
                supported = false;
                break;
        }

        return supported;
    }

    /// <summary>
    /// This is a more specific check for certain features like set time, set firmware, load setup, thru-connection, etc. 
    /// </summary>
    /// <param name="meterType"></param>
    /// <returns></returns>
    public static bool MaySupportTCP(this MeterType meterType)
    {
        // Types without a case fall through with false. That covers M730IS, MWD730 and the MCAL
        // types, even though M730IS and MWD730 belong to the 730 family.
        bool ret = false;

        switch (meterType)
        {
            case Unknown:   // for legacy meters lacking success / failure response e.g. 730/x21/x31
                ret = true;
                break;

            case LxT:
            case LxTse:
            case HVM100:    // no support at all
            case M730:
                ret = false;
                break;

            case M831:
            case HVM200:
            case M831C:

            case M821:
            case M721:
            case M821SE:
            case M721SE:

            case Pro616:    // LT1

                // Every type in this group is listed as supported in IsSupported, so for now this
                // always yields true. It still follows any later change made there.
                ret = meterType.IsSupported();
                break;
        }

        return ret;
    }

    public static bool IsInSameCategory(this MeterType meterType, MeterType other)
    {
        return meterType.GetMeterCategory() == other.GetMeterCategory();
    }

    public static bool IsAutoDownloadOn(this DownloadEvent trigger, IPersistenceManager options)
    {
        // Default defers to the stored "Options"/"AutoDownloadDefault" setting, with ManualOnly
        // passed as the fallback value.
        return trigger.HasFlag(DownloadEvent.OnConnect) || (DownloadEvent.Default == trigger &&
                         options.Get("Options", "AutoDownloadDefault", DownloadEvent.ManualOnly).HasFlag(DownloadEvent.OnConnect));
    }

    public static bool IsAutoDownloadOn(this DownloadEvent trigger, DownloadEvent globalDefault)
    {
        // Any trigger that includes OnConnect wins on its own. Only a trigger exactly equal to
        // Default looks at the caller-supplied global value.
        return trigger.HasFlag(DownloadEvent.OnConnect) || (DownloadEvent.Default == trigger && globalDefault.HasFlag(DownloadEvent.OnConnect));
    }

    public static bool HasFlag<T>(this uint value, T mask) where T : struct, Enum
    {
        // The dynamic cast converts the raw integer to T at run time. HasFlag then needs every bit
        // of the mask to be set. For example, 6 with a mask of 2 gives true, and any value with a
        // zero mask also gives true.
        return ((T)(dynamic)value).HasFlag(mask);
    }

    public static bool HasFlag<T>(this int value, T mask) where T : struct, Enum
    {
        return ((T)(dynamic)value).HasFlag(mask);
    }

    public static bool IsFlagged<T>(this T value, T mask) where T : struct, Enum
    {
        return  value.HasFlag(mask);
    }

    public static bool IsDefined<T>(this T enumValue) where T : struct, Enum
    {
        // Unlike Enum.IsDefined, a combination of flags that has no name of its own is reported as
        // not defined.
        return EnumValueCache<T>.DefinedValues.Contains(enumValue);
    }

    private static class EnumValueCache<T> where T : struct, Enum
    {
        public static readonly HashSet<T> DefinedValues;

        /// <summary>
        /// The static constructor runs once for each enum type T, so the set is built on first use
        /// and shared after that.
        /// </summary>
        static EnumValueCache()
        {
            var values = new HashSet<T>();
            foreach (T value in Enum.GetValues<T>())
            {
                values.Add(value);
            }
            DefinedValues = values;
        }
    }
}
