using System;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class StringAttributeExtensions
    {
        /// <summary>
        /// Will get the Connection string(literal) attribute value for an enum
        /// </summary>
        /// <param name="value">enumValue</param>
        /// <returns>Result(string) of attribute that the enum has</returns>
        public static string GetConnectionString(this Enum value)
        {
            // GIDS_UNKNOWN is returned only when no member has the value's name, for example an
            // undefined or combined flag value.
            var result = Resources.GIDS_UNKNOWN;
            var attributes = value.GetType().GetMember(value.ToString());
            if (attributes.Any())
            {
                var attribute = attributes.First().GetCustomAttribute<ConnectionStringAttribute>();
                if (attribute != null)
                {
                    result = attribute.Name;
                }
                else
                {
                    // With no attribute present, the enum member name itself is used.
                    result = value.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Will get the DisplayString(literal) attribute value for an enum
        /// </summary>
        /// <param name="value">EnumValue</param>
        /// <returns>Result(string) of attribute that the enum has</returns>
        public static string GetDisplayString(this Enum value)
        {
            var result = Resources.GIDS_UNKNOWN;
            var attributes = value.GetType().GetMember(value.ToString());
            if (attributes.Any())
            {
                // A member may carry several (e.g. DisplayString and DefaultValueString); the plain
                // display string wins.
                var attribute = attributes.First().GetCustomAttributes<DisplayStringAttribute>().OrderBy(a => a.Type != DisplayStringType.DisplayString).FirstOrDefault();
                if (attribute != null)
                {
                    result = attribute.Name;
                }
                else
                {
                    result = value.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Will get the localized DsiplayName attribute value from the resources
        /// </summary>
        /// <param name="value">EnumValue</param>
        /// <returns>Result(utf-16 string)</returns>
        public static string GetLocalizedName(this Enum value)
        {
            // The display string also serves as the resource key, so resource names must match the
            // DisplayString names exactly.
            var foo = GetDisplayString(value);

            var result = string.Empty;
            try
            {
                result = Resources.ResourceManager.GetString(foo, Resources.Culture);
            }
            catch
            {
                result = foo; // no localized string, keep the display string
            }

            // GetString returns null for a missing key rather than throwing, so the display string
            // is the fallback in that case as well.
            if (string.IsNullOrEmpty(result))
            {
                result = foo;
            }

            return result;
        }
    }
}
