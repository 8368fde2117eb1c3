/*
 * Reads custom attributes from enum fields and other members through reflection and turns them
 * into display text, localized strings, units, graph and edit flags, column order, metric, size,
 * data type, category, alternate numbers and indices. Most enum overloads turn the value into its
 * field name with ToString, take the first match from GetMember and pass it, or null, to a
 * MemberInfo overload. That overload reads the attribute and supplies a default when the member is
 * null or unmarked. Display text is built in layers: GetDisplayString picks the text,
 * GetLocalizedDisplayString uses it as a resource key, and the units and GetEnumValueFor helpers
 * build on both. Several lookups fall back to a marker on the declaring type, and no state is
 * shared between calls.
 */
using System;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class AttributeSupportExtensions
    {
        #region Methods

        /// <summary>
        /// GetMember can return several members with the same name, such as overloads, and only the
        /// first is used; an unknown name gives a null member and so an empty string.
        /// </summary>
        public static string GetDisplayString(this object obj, string name, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            return obj.GetType().GetMember(name).FirstOrDefault().GetDisplayString(fallBackToFieldName, type);
        }

        public static string GetDisplayString(this System.Enum value, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            // A named value gives its field name, but an undeclared number or a combination of
            // flags gives digits or a comma list, so GetMember finds nothing and the result is
            // empty.
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetDisplayString(fallBackToFieldName, type);
        }

        public static string GetDisplayString(this MemberInfo member, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            var ret = string.Empty;
            if (member != null)
            {
                // Only a marker whose Type equals the requested kind counts, and the first such
                // marker wins, so markers for other kinds on the same member never interfere.
                var attribute = member.GetCustomAttributes<DisplayStringAttribute>().FirstOrDefault(a => a.Type == type);
                if (attribute != null)
                {
                    ret = attribute.Name;
                }
                else if (type == DisplayStringType.Default)
                {
                    // The Default kind stops here: with no member-level marker the result is
                    // empty, and neither the declaring type's marker nor the member name is
                    // consulted.
                    ret = string.Empty;
                }

                else
                {
                    // For an enum field the declaring type is the enum itself, so one marker on
                    // the enum supplies the same text to every field without its own marker.
                    var parentAttribute = member.DeclaringType.GetCustomAttributes<DisplayStringAttribute>().FirstOrDefault(a => a.Type == type);
                    if (parentAttribute != null)
                    {
                        ret = parentAttribute.Name;
                    }
                    else if (fallBackToFieldName)
                    {
                        // For example, an unmarked field named Peak in an unmarked enum gives
                        // "Peak" when fallBackToFieldName is true and an empty string when it is
                        // false.
                        ret = member.Name;
                    }
                }
            }
            return ret;
        }



        /// <summary>
        /// This works like GetDisplayString(Enum) but defaults to the ShortDisplayString kind,
        /// which still falls back to the enum's marker and then to the field name.
        /// </summary>
        public static string GetShortDisplayString<T>(this T value, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.ShortDisplayString) where T : System.Enum
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetDisplayString(fallBackToFieldName, type);
        }

        public static string GetLocalizedDisplayString<T>(this T value, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString) where T : System.Enum
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetLocalizedDisplayString(fallBackToFieldName, type);
        }

        public static string GetLocalizedDisplayString(this Type t, object value, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            // The member name comes from value.ToString(), so either an enum value or its name as
            // a string finds the same member on t.
            return t.GetMember(value.ToString()).FirstOrDefault().GetLocalizedDisplayString(fallBackToFieldName, type);
        }

        public static string GetLocalizedDisplayString(this object obj, string name, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            return obj.GetType().GetMember(name).FirstOrDefault().GetLocalizedDisplayString(fallBackToFieldName, type);
        }

        public static string GetLocalizedDisplayString(this MemberInfo value, bool fallBackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            var displayString = value.GetDisplayString(fallBackToFieldName, type);
            string localizedString = null;

            // An empty display string skips the lookup and returns null rather than an empty
            // string, so the ?? operator in GetLocalizedUnits(object, string) can swap in the
            // name.
            if (!string.IsNullOrEmpty(displayString))
            {
                try
                {
                    // The display string itself is the resource key, read for Resources.Culture.
                    localizedString = Resources.ResourceManager.GetString(displayString, Resources.Culture);
                }
                catch
                {
                    // If the resource lookup throws, the untranslated display text is kept, so
                    // localization never raises an exception to the caller.
                    localizedString = displayString;
                }
                // ResourceManager.GetString returns null for a missing key, so text without a
                // resource entry passes through unchanged.
                if (string.IsNullOrEmpty(localizedString))
                {
                    localizedString = displayString;
                }
            }


            return localizedString;
        }


        public static string GetConnectionString(this System.Enum value)
        {
            return value.GetDisplayString(true, DisplayStringType.ConnectionString);
        }

        public static string GetDefaultValueString(this System.Enum value)
        {
            // The Default kind has no name fallback, so an unmarked value yields an empty string
            // even though true is passed.
            return value.GetDisplayString(true, DisplayStringType.Default);
        }

        public static string GetLocalizedUnits(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetLocalizedUnits();
        }

        public static string GetDisplayUnits(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetDisplayUnits();
        }

        public static string GetLocalizedUnits(this object obj, string name)
        {
            // Each step is null-conditional, so a null obj or an unknown name reaches the fallback
            // instead of throwing.
            var member = obj?.GetType()?.GetMember(name)?.FirstOrDefault();
            var localizedUnits = member?.GetLocalizedDisplayString(type: DisplayStringType.ScientificUnits);
            // The name is returned when the member is not found or when its display text is empty.
            return localizedUnits ?? name;
        }

        public static string GetDisplayUnits(this object obj, string name)
        {
            var member = obj?.GetType()?.GetMember(name)?.FirstOrDefault();
            var displayUnits = member?.GetDisplayUnits();
            // GetDisplayString returns an empty string, never null, so the name is returned only
            // when no member was found.
            return displayUnits ?? name;
        }

        public static string GetLocalizedUnits(this MemberInfo member)
        {
            // ScientificUnits text falls back to the enum's marker and then to the member name
            // before it is localized.
            return member.GetLocalizedDisplayString(true, DisplayStringType.ScientificUnits);
        }

        public static string GetDisplayUnits(this MemberInfo value)
        {
            return value.GetDisplayString(true, DisplayStringType.ScientificUnits);
        }

        public static bool GetIsInLinearGraph(this MemberInfo member)
        {
            var ret = false;
            if (member != null)
            {
                // A member-level marker wins even when its Include is false, so one field can opt
                // out of a type-wide true; with no marker anywhere the result is false.
                var attribute = member.GetCustomAttribute<IncludeInLinearGraph>();
                if (attribute != null)
                {
                    ret = attribute.Include;
                }
                else
                {
                    var typeAttribute = member.DeclaringType.GetCustomAttribute<IncludeInLinearGraph>();
                    if (typeAttribute != null)
                    {
                        ret = typeAttribute.Include;
                    }
                }
            }
            return ret;
        }

        public static bool GetIsInLinearGraph(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetIsInLinearGraph();
        }

        public static bool GetIsIsEditBandAdjustable(this MemberInfo member)
        {
            var ret = false;
            if (member != null)
            {
                // The precedence matches GetIsInLinearGraph: the member's marker, then the
                // declaring type's marker, then false.
                var attribute = member.GetCustomAttribute<EditBandAdjustableAttribute>();
                if (attribute != null)
                {
                    ret = attribute.Adjustable;
                }
                else
                {
                    var typeAttribute = member.DeclaringType.GetCustomAttribute<EditBandAdjustableAttribute>();
                    if (typeAttribute != null)
                    {
                        ret = typeAttribute.Adjustable;
                    }
                }
            }
            return ret;
        }

        public static bool GetIsIsEditBandAdjustable(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetIsIsEditBandAdjustable();
        }


        public static uint GetColumnOrder(this System.Enum value, uint fileVersion)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetColumnOrder(fileVersion);
        }

        /// <summary>
        /// A single marker is used whatever its FileVersion. With several, they are sorted by
        /// FileVersion ascending. The highest one after the lowest whose FileVersion is at or below
        /// fileVersion wins. When none of them qualifies, the lowest is kept. With no marker the
        /// order is 0.
        /// </summary>
        public static uint GetColumnOrder(this MemberInfo value, uint fileVersion)
        {
            uint ret = 0;

            if (value != null)
            {
                var att = value.GetCustomAttributes<ColumnOrderAttribute>();
                if (att != null && att.Any())
                {
                    // A lone marker is used even if its FileVersion is above the requested
                    // fileVersion.
                    if (att.Count() == 1)
                    {
                        var order = att.First();
                        ret = order.Column;
                    }
                    else
                    {
                        // Example: markers at FileVersion 1, 3 and 5 with fileVersion 4 scan 5
                        // then 3 and pick 3; with fileVersion 0 neither qualifies and the marker
                        // at 1 is kept.
                        var orderedAtt = att.OrderBy(o => o.FileVersion);
                        var order = orderedAtt.FirstOrDefault();
                        // The scan runs from the highest version downward and never checks the
                        // lowest, which stays the default.
                        foreach (var o in orderedAtt.Skip(1).Reverse())
                        {
                            if (o.FileVersion <= fileVersion)
                            {
                                order = o;
                                break;
                            }
                        }
                        if (order != null)
                        {
                            ret = order.Column;
                        }
                    }
                }

            }

            return ret;
        }

        public static MetricId GetMetricId(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetMetricId();
        }

        public static MetricId GetMetricId(this MemberInfo value)
        {
            // LAeq is returned both for a null member and for a member with no MetricIdAttribute.
            var ret = MetricId.LAeq;

            if (value != null)
            {
                var attribute = value.GetCustomAttributes<MetricIdAttribute>().FirstOrDefault();
                if (attribute != null)
                {
                    ret = attribute.MetricId;
                }
            }

            return ret;
        }


        public static uint? GetObaSize(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetObaSize();
        }

        public static uint? GetObaSize(this MemberInfo value)
        {
            // Null means the member is missing or has no ObaSizeAttribute; the caller must tell
            // this apart from a size of zero.
            uint? ret = null;

            if (value != null)
            {
                var attribute = value.GetCustomAttributes<ObaSizeAttribute>().FirstOrDefault();

                if (attribute != null)
                {
                    ret = attribute.ObaSize;
                }
            }

            return ret;
        }

        public static Type GetDataType(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetDataType();
        }


        public static Type GetDataType(this MemberInfo value)
        {
            // A null member gives null, while an existing member without a marker defaults to
            // float.
            Type ret = null;

            if (value != null)
            {
                var att = value.GetCustomAttributes<DataTypeAttribute>().FirstOrDefault();
                if (att != null)
                {
                    ret = att.DataType;
                }
                else
                {
                    //Default all enums to 32 bit floats
                    ret = typeof(float);
                }
            }

            return ret;
        }

        public static MeterCategory GetMeterCategory(this System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetMeterCategory();
        }

        public static MeterCategory GetMeterCategory(this MemberInfo value)
        {
            // None is the result for a null member or a member with no MeterCategoryAttribute.
            var ret = MeterCategory.None;

            if (value != null)
            {
                var attribute = value.GetCustomAttributes<MeterCategoryAttribute>().FirstOrDefault();
                if (attribute != null)
                {
                    ret = attribute.Category;
                }
            }

            return ret;
        }

        public static (string, int)[] GetEnumValuesFor<T>(MeterType meterType, string version) where T : struct, System.Enum
        {
            // Each value is paired with its localized text and effective number, hidden ones are
            // dropped, and the rest are sorted by number. OrderBy is stable, so equal numbers keep
            // declaration order. Example: A=0 with an alternate value of 5, and B=1, give B then
            // A.
            return System.Enum.GetValues(typeof(T)).Cast<T>()
                .Select(v => v.GetEnumValueFor<T>(meterType, version))
                .Where(p => p.Value.Item1)
                .Select(p => (p.Value.Item2, p.Value.Item3))
                .OrderBy(p => p.Item2)
                .ToArray();
        }

        public static (bool, string, int)? GetEnumValueFor<T>(this T value, MeterType meterType, string version) where T : struct, System.Enum
        {
            int enumValue = 0;
            // The text does not depend on meterType or version; only visibility and the number do.
            var displayString = value.GetLocalizedDisplayString();
            bool visible = true;
            var altEnumValue = value.GetAlternateEnumValue(meterType, version);
            visible = altEnumValue.Item1;
            enumValue = altEnumValue.Item2;
            return (visible, displayString, enumValue);
        }

        public static (bool, int) GetAlternateEnumValue<T>(this T value, MeterType meterType, string version) where T : struct, System.Enum
        {
            var altEnumValue = value.GetType().GetMember(value.ToString()).FirstOrDefault().GetAlternateEnumValue(meterType, version);
            // Visibility comes from the member lookup even when no alternate exists, in which case
            // it is true.
            var visible = altEnumValue.Item2;
            // The dynamic cast converts the enum to its underlying number at run time, because the
            // generic T cannot be cast to int directly.
            int enumValue = altEnumValue.Item1 ? altEnumValue.Item3 : (int)(dynamic)value;
            return (visible, enumValue);
        }

        public static (bool, bool, int) GetAlternateEnumValue(this MemberInfo value, MeterType meterType, string version)
        {
            var exists = false;
            var visible = true;
            int altEnumValue = 0;

            if (value != null)
            {
                // Markers that do not list meterType are ignored entirely, both in the count and
                // in the version choice.
                var attributes = value.GetCustomAttributes<EnumAlternateAttribute>().Where(a => a.MeterTypes.Any(m => m == meterType)).OrderBy(a => a.Version);

                if (attributes != null && attributes.Any())
                {
                    // A single matching marker applies whatever its Version and whatever version
                    // was requested.
                    if (attributes.Count() == 1)
                    {
                        exists = true;
                        altEnumValue = attributes.First().Value;
                        visible = attributes.First().Visible;
                    }
                    else
                    {
                        //Alternate enum attribute is versioned, get the attribute with the highest version 
                        //less than or equal to the provided version.
                        var orderedAtt = attributes.Where(a=>version.VersionGreaterOrEqualTo(a.Version)).OrderBy(a => a.Version);
                        // With several markers and none at or below the version, exists stays
                        // false. The value stays 0 and visible stays true.
                        if (orderedAtt != null && orderedAtt.Any())
                        {
                            altEnumValue = orderedAtt.LastOrDefault().Value;
                            visible = orderedAtt.LastOrDefault().Visible;
                            exists = true;
                        }
                    }
                }
            }
            // The tuple is ordered (exists, visible, value), unlike the generic overload's
            // (visible, value).
            return (exists, visible, altEnumValue);
        }


        public static int GetIndex<T>(this T value) where T : struct, System.Enum
        {
            // The underlying number is the index unless an IndexOfAttribute on the field gives
            // another one.
            int index = (int)(dynamic)value;
            var member = value.GetType().GetMember(value.ToString());
            var indexOfAtt = member.FirstOrDefault().GetCustomAttribute<IndexOfAttribute>();
            if (indexOfAtt != null)
            {
                index = indexOfAtt.Index;
            }
            return index;
        }
        #endregion

    }   // End class
}
