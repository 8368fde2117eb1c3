/*
 * A XAML markup extension plus static helpers that look up localized strings in
 * Resources.ResourceManager, falling back to the key itself. The helpers also map culture names
 * onto a fixed set of locale tags. ProvideValue and both GetTranslation overloads query the
 * resource manager with a given or the current UI culture. GetHtmlLocale passes the current UI
 * culture name to GetLocaleName. That method retries an unrecognized hyphenated name with its
 * first segment and falls back to "en-US".
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Resources;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using BrireTo.SDK.MimeMex.Properties;

namespace DrariTec.Helpers
{
    /// <summary>
    /// ContentProperty lets XAML supply the resource key as the extension's content instead of
    /// naming Text.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        const string ResourceId = "BrireTo.SDK.LDCommonStd.Properties";

        public string Text { get; set; }

        /// <summary>
        /// A null Text returns an empty string. A key with no resource entry returns the key
        /// itself. Any exception during lookup is swallowed and leaves the empty string.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            string val = string.Empty;

            if (Text != null)
            {
                try
                {
                    CultureInfo ci = CultureInfo.CurrentUICulture;
                    val = Resources.ResourceManager.GetString(Text, ci);
                    // Only a null result falls back to the key here; an empty resource string is
                    // returned as empty.
                    if (val == null)
                    {
                        val = Text;
                    }
                }
                catch (Exception)
                {
                }
            }

            return val;
        }

        /// <summary>
        /// Attempt to get the string from Resource file, by default return the value passed
        /// </summary>
        /// <param name="value">value to be localized, or returned if not found</param>
        /// <param name="ci">The culture info.</param>
        /// <returns></returns>
        public static string GetTranslation(string value, System.Globalization.CultureInfo ci)
        {
            string translation = Resources.ResourceManager.GetString(value, ci);
            // Both a missing entry and an empty one fall back, so key "IDS_X" with no translation
            // returns "IDS_X".
            if (translation == null || translation == "")
            {
                translation = value;
            }
            return translation;
        }

        /// <summary>
        /// Version of GetTranslation which uses the Thread.CurrentUICulture which is later set in PCL code, when resBundle passed is in code at startup
        /// </summary>
        public static string GetTranslation(string value)
        {
            // This overload behaves like the two-argument one, using CultureInfo.CurrentUICulture
            // as the culture.
            CultureInfo ci = CultureInfo.CurrentUICulture;
            string translation = Resources.ResourceManager.GetString(value, ci);
            if (translation == null || translation == "")
            {
                translation = value;
            }
            return translation;
        }

        /// <summary>
        /// Return the localized name that google expects - assume unrecognized as en-US
        /// </summary>
        /// <param name="name">name</param>
        /// <returns></returns>
        public static string GetLocaleName(string name)
        {
            // Every name not matched below, directly or through a retry, ends up as "en-US".
            string locName = "en-US";
            switch (name)
            {
                case "cs":
                case "cs-CZ":
                    locName = "cs-CZ";
                    break;
                case "de":
                case "de-DE":
                    locName = "de-DE";
                    break;
                case "fi":
                case "fi-FI":
                    locName = "fi-FI";
                    break;
                // Only "fr-CA" keeps the Canadian tag; a bare "fr" maps to "fr-FR".
                case "fr-CA":
                    locName = "fr-CA";
                    break;
                case "fr":
                case "fr-FR":
                    locName = "fr-FR";
                    break;
                case "hu":
                case "hu-HU":
                    locName = "hu-HU";
                    break;
                case "it":
                case "it-IT":
                    locName = "it-IT";
                    break;
                case "ko":
                case "ko-KR":
                    locName = "ko-KR";
                    break;
                case "ja":
                case "ja-JP":
                    locName = "ja-JP";
                    break;
                // All Norwegian variants, Bokmål and Nynorsk alike, collapse to "no-NO".
                case "no":
                case "nn":
                case "nb":
                case "no-NO":
                case "nn-NO":
                case "nb-NO":
                    locName = "no-NO";
                    break;
                case "pl":
                case "pl-PL":
                    locName = "pl-PL";
                    break;
                // A bare "pt" maps to the Brazilian tag; only an explicit "pt-PT" stays
                // Portuguese.
                case "pt":
                case "pt-BR":
                    locName = "pt-BR";
                    break;
                case "pt-PT":
                    locName = "pt-PT";
                    break;
                case "ro":
                case "ro-RO":
                    locName = "ro-RO";
                    break;
                case "ru":
                case "ru-RU":
                    locName = "ru-RU";
                    break;
                case "es":
                case "es-ES":
                    locName = "es-ES";
                    break;
                case "sv":
                case "sv-SE":
                    locName = "sv-SE";
                    break;
                case "th":
                case "th-TH":
                    locName = "th-TH";
                    break;
                case "tr":
                case "tr-TR":
                    locName = "tr-TR";
                    break;
                case "zh":
                case "zh-CN":
                    locName = "zh-CN";
                    break;
                case "en":
                case "en-US":
                    locName = "en-US";
                    break;
                default:
                    // Hyphenated names are retried with their first segment. For example, "de-AT"
                    // becomes "de", which maps to "de-DE". "en-GB" becomes "en", which maps to
                    // "en-US". "xx-YY" becomes "xx", which has no hyphen and so returns "en-US".
                    if (name.Contains("-"))
                    {
                        // try a removing trailing fragment
                        var fragment = name.Split('-').FirstOrDefault();
                        // The comparison stops the recursion when splitting does not shorten the
                        // name.
                        if (fragment != name)
                        {
                            locName = GetLocaleName(fragment);
                        }
                    }
                    else if (!(name.Contains(" (")))
                        locName = "en-US";
                    break;
            }

            return locName;
        }

        /// <summary>
        /// return the current prefix for locale for html replacement e.g. en-GB
        /// </summary>
        /// <returns></returns>
        public static string GetHtmlLocale()
        {
            CultureInfo ci = CultureInfo.CurrentUICulture;
            var lang = ci.Name;
            // For example, a current UI culture of "de-CH" yields "de-DE", and the invariant
            // culture's empty name yields "en-US".
            return GetLocaleName(ci.Name);
        }
    }
}
