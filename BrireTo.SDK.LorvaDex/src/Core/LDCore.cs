/*
 * Static helpers for file locations, format strings, culture setup and error-code checks.
 * GetDefaultPath resolves and creates a data folder, and GetTempFileName reserves a unique
 * temporary file. The two format methods map the same FormatType values to .NET composite strings
 * or to Excel number formats. The localizing methods change output only when the current culture's
 * decimal separator differs from the invariant one, and SetDefaultCulture alters process-wide
 * culture state through reflection.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public static class LDCore
    {
        /// <summary>
        /// On Windows the result is the Documents folder, with a subfolder appended when addCompany
        /// is true, and the folder is created if missing. On other platforms the Documents path is
        /// returned unchanged and nothing is created.
        /// </summary>
        public static string GetDefaultPath(bool addCompany = true)
        {
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (isWindows)
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (addCompany)
                {
                    folderPath += "\\PCB Lornetro\\G4\\";
                }
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            return folderPath;
        }

        /// <summary>
        /// Returns the unique name of the temporary file that was created using the given file extension.
        /// </summary>
        /// <param name="extension">The extension to use for the temporary file name. Ex. '.tmp'</param>
        /// <returns>Unique temporary file name with a specified file extension.</returns>
        public static string GetTempFileName(string extension = ".tmp")
        {
            string path = string.Empty;
            string filename = string.Empty;

            int attempts = 0;
            bool tempFile = false;

            // Each attempt uses a new GUID, so a collision is retried with a fresh name, and the
            // tenth IOException makes the method throw. Other exceptions, such as
            // UnauthorizedAccessException, are not caught and end the loop at once.
            do
            {
                path = Path.GetTempPath();
                filename = "G4@" + Guid.NewGuid().ToString() + extension;
                path = Path.Combine(path, filename);

                try
                {
                    // FileMode.CreateNew fails if the file exists, so a successful open both
                    // proves the name is unique and reserves it as an empty file, which stays on
                    // disk for the caller to use or delete.
                    using (new FileStream(path, FileMode.CreateNew)) { }
                    tempFile = true;
                }
                catch (IOException ioEx)
                {
                    if (++attempts >= 10)
                    {
                        throw new IOException("No unique temporary file name is available.", ioEx);
                    }
                }
            }
            while (!tempFile);

            return path;
        }

        /// <summary>
        /// Returns a standard string format parameter based on a given format type.
        /// </summary>
        /// <param name="fmtId">The format type parameter to retrieve the formatted parameter from.</param>
        /// <returns>The formatted string parameter for the specified format type.</returns>
        public static string GetFormatString(FormatType fmtId)
        {
            // The composite strings are for string.Format. Date and Time instead return bare
            // patterns with no placeholder, suited to DateTime.ToString.
            string formatStr = "{0}";

            // set the format string
            switch (fmtId)
            {
                case FormatType.dB: formatStr = "{0:F1}"; break;
                // The default case sits mid-switch but only runs for values with no case of their
                // own, so N7, EXP and other unlisted types get two decimals.
                default: formatStr = "{0:F2}"; break;

                case FormatType.F00: formatStr = "{0:F2}"; break;
                case FormatType.F000: formatStr = "{0:F3}"; break;
                case FormatType.Percent: formatStr = "{0:F2}"; break;
                case FormatType.Permil: formatStr = "{0:F2}"; break;
                case FormatType.Fms: formatStr = "{0:F0}"; break;

                case FormatType.Date: formatStr = "yyyy-MM-dd"; break;
                case FormatType.Time: formatStr = "HH:mm:ss"; break;
                case FormatType.F0: formatStr = "{0:F0}"; break;
                case FormatType.F1: formatStr = "{0:F1}"; break;
                case FormatType.F2: formatStr = "{0:F2}"; break;
                case FormatType.F3: formatStr = "{0:F3}"; break;
                case FormatType.F4: formatStr = "{0:F4}"; break;
                case FormatType.F5: formatStr = "{0:F5}"; break;
                case FormatType.F6: formatStr = "{0:F6}"; break;
            }

            return formatStr;
        }

        /// <summary>
        /// Returns an Excel format string given the OpenXmlSheetData formatType.
        /// </summary>
        /// <param name="fmtId">The formatType as defined in OpenXmlSheetData.cs</param>
        /// <param name="localize">set true to return a localized format string</param>
        public static string GetExcelFormatString(FormatType fmtId, bool localize = false)
        {
            string formatStr = "0.0";

            NumberFormatInfo invariantFormat = CultureInfo.InvariantCulture.NumberFormat;
            NumberFormatInfo localizedFormat = CultureInfo.CurrentCulture.NumberFormat;
            // Localizing is turned off when the separators already match, so the Replace below
            // only runs when it changes something. For example, with a comma separator F3 maps to
            // 0.000 and then becomes 0,000.
            localize = localize && (invariantFormat.NumberDecimalSeparator != localizedFormat.NumberDecimalSeparator);

            // set the format string
            switch (fmtId)
            {
                case FormatType.dB: formatStr = "0.0"; break;
                default: formatStr = "0.00"; break;

                case FormatType.F00: formatStr = "0.00"; break;
                case FormatType.F000: formatStr = "0.000"; break;
                case FormatType.Percent: formatStr = "0.00"; break;
                case FormatType.Permil: formatStr = "0.00"; break;
                case FormatType.Fms: formatStr = "0"; break;

                case FormatType.Date: formatStr = "yyyy-MM-dd"; localize = false; break;
                case FormatType.Time: formatStr = "HH:mm:ss"; localize = false; break;
                case FormatType.F0: formatStr = "0"; localize = false; break;
                case FormatType.F1: formatStr = "0.0"; break;
                case FormatType.F2: formatStr = "0.00"; break;
                case FormatType.F3: formatStr = "0.000"; break;
                case FormatType.F4: formatStr = "0.0000"; break;
                case FormatType.F5: formatStr = "0.00000"; break;
                case FormatType.F6: formatStr = "0.000000"; break;
                case FormatType.N7: formatStr = "0000000"; break;
                // EXP keeps localizing, so its mantissa dot is replaced as well, giving 0,0000e+00
                // under a comma culture.
                case FormatType.EXP: formatStr = "0.0000e+00"; break;
                case FormatType.FIVE_DIGITS: formatStr = "00000"; localize = false; break;
                case FormatType.String: formatStr = "@"; localize = false; break;
            }

            formatStr = localize ? formatStr.Replace(".", localizedFormat.NumberDecimalSeparator) : formatStr;

            return formatStr;
        }

        public static string GetLocalizedStringValue(float val, bool localize = false)
        {
            NumberFormatInfo invariantFormat = CultureInfo.InvariantCulture.NumberFormat;
            NumberFormatInfo localizedFormat = CultureInfo.CurrentCulture.NumberFormat;
            localize = localize && (invariantFormat.NumberDecimalSeparator != localizedFormat.NumberDecimalSeparator);

            // The parameterless ToString uses the current culture, so 1.5f becomes 1,5 under a
            // comma separator. Otherwise the invariant form 1.5 is returned.
            return localize ? val.ToString() : val.ToString(CultureInfo.InvariantCulture);
        }

        public static void SetDefaultCulture(CultureInfo culture)
        {
            // Assigning Calendar throws InvalidOperationException when the culture is read-only,
            // such as one from CultureInfo.GetCultureInfo, so a writable instance is needed.
            culture.DateTimeFormat.Calendar = new GregorianCalendar();
            Type type = typeof(CultureInfo);
            
            try
            {
                // Sets the private static default-culture fields of CultureInfo. The target
                // argument is ignored for static fields. If the runtime has no such fields, the
                // empty catch swallows the failure and only the calendar change remains.
                type.InvokeMember("s_userDefaultCulture", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.SetField, null, culture, new object[] { culture });
                type.InvokeMember("s_userDefaultUICulture", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.SetField, null, culture, new object[] { culture });
            }
            catch 
            {

            }

        }

        public static bool Succeeded(LDError errCode)
        {
            // Only LDError.Success returns true. Any other value counts as failure.
            return (errCode == LDError.Success);
        }
    }
}
