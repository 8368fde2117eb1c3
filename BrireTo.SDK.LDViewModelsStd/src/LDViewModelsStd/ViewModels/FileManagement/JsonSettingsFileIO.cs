/*
 * Saves, lists, reads and imports JSON settings files kept under a setup root folder that the
 * constructor creates if it is missing. ExportSettingsFile and ImportSpartanSettingsFile show a
 * file dialog through DialogService. That dialog starts at the path last recorded for the same
 * setup root in a static dictionary shared by every instance, and each of these methods updates
 * that entry after it succeeds. Outcomes are reported as JObjects with a "Result" key rather than
 * as exceptions. On import, device-specific fields are removed from the "SysProps" and "MeasProps"
 * sections, and some time values are rewritten according to the device type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;
using Splat;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement;

public class JsonSettingsFileIO : ISettingsFileIO
{
    /// <summary>
    /// Keyed by setup root. The value is the full file path last chosen in an export or import, and
    /// later dialogs receive it as InitialDirectory.
    /// </summary>
    private static Dictionary<string, string> _spartanSetupFolderOverride = new();

    private string _setupRoot;
    private string _dialogFilter = String.Empty;
    private string _extension = String.Empty;
    public string DialogFilter => _dialogFilter;
    public string Extension => _extension;

    public JsonSettingsFileIO(string setupRoot, string fileDescription, string extension)
    {
        _setupRoot = setupRoot;

        if (!Directory.Exists(_setupRoot)) Directory.CreateDirectory(_setupRoot);

        // Example: ("Settings files", "sps") gives "Settings files|*.sps", the description|pattern
        // form used by the file dialog.
        _dialogFilter = fileDescription + "|*." + extension;

        _extension = extension;
    }

    /// <summary>
    /// Exceptions are caught here, so callers get {"Result":"Failure","Message":...} instead of a
    /// throw. No extension is appended to fileName.
    /// </summary>
    public JObject WriteSettingsFile(string fileName, JObject settings)
    {
        var error = String.Empty;
        var result = new JObject();

        try
        {
            // If the path passed is an absolute path then save there, otherwise it must be a file name so save it in the normal location.
            var path = (Path.IsPathRooted(fileName) ? fileName : Path.Combine(_setupRoot, fileName));
            // Writes compact single-line JSON and replaces any existing file at that path.
            File.WriteAllText(path, settings.ToString(Newtonsoft.Json.Formatting.None));

            result["Result"] = "Success";
        }
        catch (Exception x)
        {
            var errorMessage = x.ToFullExceptionString();
            result["Result"] = "Failure";
            result["Message"] = errorMessage;
        }

        return result;
    }

    /// <summary>
    /// Returns "Canceled" when the dialog result is false or null, because result then stays null.
    /// </summary>
    public async Task<JObject> ExportSettingsFile(JObject settings)
    {
        JObject? result = null;
        var viewModel = new FileDialogViewModel(pickOpen: false);

        viewModel.Filter = _dialogFilter;
        viewModel.Title = Resources.GIDS_ExportAllSettingsToFile; // "Export All Settings to File";
        if (_spartanSetupFolderOverride.TryGetValue(_setupRoot, out var setupOverride)) viewModel.InitialDirectory = setupOverride;
        else viewModel.InitialDirectory = _setupRoot;
        await BrireTo.SDK.LDDialogServiceStd.DialogService.InvokeFile(viewModel);

        if (viewModel.Result ?? false)
        {
            try
            {
                result = WriteSettingsFile(viewModel.FilePath, settings);
                // WriteSettingsFile reports write errors in its result rather than throwing, so
                // the path is recorded here even when that result says "Failure".
                _spartanSetupFolderOverride[_setupRoot] = viewModel.FilePath;
            }
            catch (Exception x)
            {
                var errorMessage = x.ToFullExceptionString();
                result = new JObject()
                {
                    { "Result", "Failure" },
                };
            }
        }

        return result ?? new JObject() { { "Result", "Canceled" } };
    }

    public Task<JArray> GetSettingsFileList()
    {
        return Task.Run(() =>
        {
            var result = new JArray();

            // EnumerateFiles without a search option lists only the top level of the setup root,
            // not subfolders, and the whole scan runs on the thread pool.
            var fileInfoList = Directory.EnumerateFiles(_setupRoot).Select(fp => new FileInfo(fp));

            foreach (var fileInfo in fileInfoList)
            {
                // Leading dots are trimmed on both sides and case is ignored, so "A.SPS" matches
                // an extension given as "sps" or ".sps".
                if (string.Equals(fileInfo.Extension.TrimStart('.'), _extension?.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                {
                    dynamic jsonFileInfo = new JObject();

                    // Display the file name to the user without the extension.
                    jsonFileInfo.name = Path.GetFileNameWithoutExtension(fileInfo.Name);
                    // Seconds between the file's local last-write time and LDConstants.Epoch,
                    // truncated to Int32.
                    jsonFileInfo.created = (Int32)(fileInfo.LastWriteTime - LDConstants.Epoch).TotalSeconds;
                    // Set to "sps" for every listed file, whatever _extension is.
                    jsonFileInfo.type = "sps";

                    result.Add(jsonFileInfo);
                }
            }

            return result;
        });
    }


    /// <summary>
    /// Returns null when the file is missing or its text does not parse as a JSON object.
    /// Exceptions from ReadAllText are not caught here.
    /// </summary>
    public JObject? ReadSettingsFile(string fullPath)
    {
        JObject? settingsJson = null;

        if (File.Exists(fullPath))
        {
            string settingsString = File.ReadAllText(fullPath);
            try
            {
                settingsJson = JObject.Parse(settingsString);
            }
            catch (Exception x)
            {
                var errorMessage = x.ToFullExceptionString();
            }
        }

        return settingsJson;
    }

    public async Task<JObject> ImportSpartanSettingsFile(DeviceType deviceType, string title)
    {
        JObject? setupJson = null;
        var viewModel = new FileDialogViewModel(pickOpen: true);

        viewModel.Filter = _dialogFilter;
        if (!string.IsNullOrEmpty(title))
            viewModel.Title = title;

        if (_spartanSetupFolderOverride.TryGetValue(_setupRoot, out var setupOverride)) viewModel.InitialDirectory = setupOverride;
        else viewModel.InitialDirectory = _setupRoot;
        await BrireTo.SDK.LDDialogServiceStd.DialogService.InvokeFile(viewModel);

        if (viewModel.Result ?? false)
        {
            try
            {
                setupJson = ReadSettingsFile(viewModel.FilePath);

                //?. Removing the non-user-specific fields from the imported setup file.
                JObject sysProps = setupJson?.Value<JObject>("SysProps")!;
                if (sysProps is not null)
                {
                    sysProps.Remove("TAG_SERIAL");
                    sysProps.Remove("TAG_TIME");
                    sysProps.Remove("TAG_NOISE_LEVEL");
                    sysProps.Remove("TAG_DEVICE_NAME");
                    sysProps.Remove("TAG_ADMIN_PASS");
                    sysProps.Remove("TAG_OPTIONS");
                    sysProps.Remove("TAG_SENSITIVITY");
                }
                JObject measProps = setupJson?.Value<JObject>("MeasProps")!;
                if (deviceType == DeviceType.Spartan)
                {
                    if (sysProps is not null)
                    {
                        sysProps.Remove("TAG_DEVICE_DESCRIPTION");
                        sysProps.Remove("TAG_MIC_SENSITIVITY_DB");
                        sysProps.Remove("TAG_MIC_SENSITIVITY_MV");
                        sysProps.Remove("TAG_MIC_SERIAL");
                        sysProps.Remove("TAG_MIC_MODEL");
                        sysProps.Remove("TAG_MIC_SELECT");
                        sysProps.Remove("TAG_CUSTOM_MIC_NAME");
                        sysProps.Remove("TAG_CUSTOM_MIC_SENS_DB");
                        sysProps.Remove("TAG_CUSTOM_MIC_SENS_MV");
                        sysProps.Remove("TAG_CUSTOM_MIC_NOISE");
                        sysProps.Remove("TAG_PREAMP_SERIAL");
                    }
                    if (measProps is not null)
                    {
                        measProps.Remove("TAG_TIME_HIST_METRIC");
                        measProps.Remove("TAG_MODEM_ENABLE");
                        measProps.Remove("TAG_MODEM_PERIOD");
                        measProps.Remove("TAG_MODEM_HOST");
                        measProps.Remove("TAG_MODEM_PORT");
                        measProps.Remove("TAG_MODEM_APN");
                        measProps.Remove("TAG_ALARM1_ACTION_LEVEL");
                        measProps.Remove("TAG_ALARM2_ACTION_LEVEL");

                        // The casts expect all three time keys to be present. If one is missing,
                        // the exception lands in the catch below, setupJson keeps the removals
                        // made so far, and no folder path is recorded.
                        string dayTime = ((JValue)measProps["TAG_DAY_TIME"]).Value.ToString();
                        string eveningTime = ((JValue)measProps["TAG_EVENING_TIME"]).Value.ToString();
                        string nightTime = ((JValue)measProps["TAG_NIGHT_TIME"]).Value.ToString();

                        // Only the day value is checked for a colon, and all three values are then
                        // treated as seconds. Example: "25200" becomes 7 hours, written as
                        // "07:00". Double.Parse uses the current culture.
                        if (!dayTime.Contains(":"))
                        {
                            var dt = TimeSpan.FromSeconds(Double.Parse(dayTime));
                            var et = TimeSpan.FromSeconds(Double.Parse(eveningTime));
                            var nt = TimeSpan.FromSeconds(Double.Parse(nightTime));
                            ((JValue)measProps["TAG_DAY_TIME"]).Value = dt.ToString(@"hh\:mm");
                            ((JValue)measProps["TAG_EVENING_TIME"]).Value = et.ToString(@"hh\:mm");
                            ((JValue)measProps["TAG_NIGHT_TIME"]).Value = nt.ToString(@"hh\:mm");
                        }
                    }
                }
                else
                {
                    if (measProps is not null)
                    {
                        // Replaces a leading '0' with a space. Example: "05:00" becomes " 5:00".
                        // An empty value throws on tag[0], and the catch below handles it.
                        var tag = ((JValue)measProps["TAG_TIMED_STOP_DURATION"]).Value.ToString();
                        if (tag[0] == '0')
                        {
                            tag = " " + tag.Substring(1);
                            ((JValue)measProps["TAG_TIMED_STOP_DURATION"]).Value = tag;
                        }
                    }
                }

                // Recorded only when every step above completes without an exception.
                _spartanSetupFolderOverride[_setupRoot] = viewModel.FilePath;
            }
            catch (Exception x)
            {
                var errmsg = x.ToFullExceptionString();
            }
        }

        // "Settings" is null after a cancel, a missing file or a parse failure, and "Result"
        // carries the dialog's nullable bool unchanged.
        return new JObject() { { "Settings", setupJson }, { "Result", viewModel.Result } };
    }
}
