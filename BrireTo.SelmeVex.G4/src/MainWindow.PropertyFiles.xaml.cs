/*
 * Handles the property-file menu commands of the main window: importing a settings file into the
 * per-meter settings folders, exporting the open one, extracting settings from a recorded data
 * file, and saving the data file shown in the selected tab. Import and export both translate
 * between the exchange extensions (.ldsys, .ldhvm, .ldset) and the internal ones (.sp, .hp, .s,
 * .f, .r). An .ldset on disk may be a bundle of the settings file and its .et_s event-trigger
 * file, so import unbundles it and export bundles it. Extraction writes measurement, event-trigger
 * and system files itself, building the trigger file's tag-and-length layout in
 * SerializeEventTriggers. After an import or extraction, an "UpdateConfigManagerFiles" message is
 * sent so that listeners can reload their file lists.
 */
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Win32;
using Syncfusion.Windows.Tools.Controls;
using StringResources = BrireTo.SDK.MimeMex.Properties.Resources;
using FileBundler = BrireTo.SelmeVex.VelmeRa.Utilities.FileBundles;

namespace BrireTo.SelmeVex.G4;

/// <summary>
///   Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Picks a file, works out its internal extension and the meter types it applies to, and
    /// settles on a name. It may ask which meter types to import for, then copies or unbundles the
    /// file into each chosen type's settings folder. Each overwrite is asked for separately, and
    /// failures are reported one target at a time.
    /// </summary>
    private void ImportPropertyFile_Click(object sender, RoutedEventArgs e)
	{
		// Stays true unless the meter-type selection dialog is dismissed. The dialog is only shown
		// when more than one meter type is a candidate.
		var response = true;
		var pathProvider = Ioc.Default.GetService<IPathProvider>()!;
		var openFileDialog = new OpenFileDialog
		{
			Title = StringResources.GIDS_IMPORT_PROPERTY_FILE,
			Filter = StringResources.GIDS_PROPERTY_FILES + " (Settings.ldhvm, Settings.ldset, System.ldsys) | *.ldhvm; *.ldset; *.ldsys",
			InitialDirectory = pathProvider.ProgDataPath("Settings")
		};

        if (openFileDialog.ShowDialogSafe(this) != true) return;
		var settingsPath = "";
		// Keeps the text before the first dot and strips spaces, so "My Room.v2.ldset" becomes
		// "MyRoom". The extension is taken separately from the full name.
		var fileName = openFileDialog.SafeFileName.Split('.')[0].Replace(" ", "");
		var ext = Path.GetExtension(openFileDialog.SafeFileName);
		var meterTypeList = new List<MeterType>();
		var supported = false;
		// .ldsys files are system properties for the four SLM types. Setting supported makes
		// GetSettingsPathByMeterType return the system settings folder, and the saved copy gets
		// ".sp".
		if (ext.Contains("ldsys"))
		{
			meterTypeList.Add(MeterType.M831C);
			meterTypeList.Add(MeterType.M831);
			meterTypeList.Add(MeterType.LxT);
			meterTypeList.Add(MeterType.LxTse);
			supported = true;
			ext = ".sp";
		}
		else if (ext.Contains("ldhvm"))
		{
			meterTypeList.Add(MeterType.HVM200);
			ext = ".hp";
		}
		else
		{
			meterTypeList.Add(MeterType.M831C);
			meterTypeList.Add(MeterType.M831);
			meterTypeList.Add(MeterType.LxT);
			meterTypeList.Add(MeterType.LxTse);
			// The stream is only used for the mode byte and is disposed at the end of this else
			// block. The later copy reopens the file by name.
			using var stream = openFileDialog.OpenFile();
			// For .ldset files the extension of the saved copy depends on the instrument mode byte
			// stored at this fixed offset. Modes other than RT60 (RA, ".r") and FFT are saved as ".s".
			stream.Seek(6508, SeekOrigin.Begin);
			switch ((InstrumentMode)stream.ReadByte())
			{
				case InstrumentMode.RT60:
					ext = ".r";
					break;
				case InstrumentMode.Fft:
					ext = ".f";
					break;
				default:
					ext = ".s";
					break;
			}
		}

		// Names longer than LARGE_NUMBER_OF_RECORDS are cut to that length. The user can accept
		// the cut name, rename it, or cancel the whole import.
		if (fileName.Length > LARGE_NUMBER_OF_RECORDS)
		{
			var length = Math.Min(LARGE_NUMBER_OF_RECORDS, fileName.Length);
			fileName = fileName.Substring(0, length);
			// The button labelled accept returns No, so the cut name is kept. Change returns Yes
			// and opens the rename dialog. Only Cancel stops here.
			var result = MsgBox.ShowCustom(
				string.Format(StringResources.GIDS_INVALID_PROPERTY_FILENAME, fileName),
				StringResources.GIDS_INVALID_FILENAME,
				new[]
				{
					new ButtonDescription
					{
						Text = StringResources.GIDS_accept,
						IsDefault = true,
						Result = LDMessageBoxResult.No
					},
					new ButtonDescription
					{
						Text = StringResources.GIDS_Change,
						IsDefault = false,
						Result = LDMessageBoxResult.Yes
					},
					new ButtonDescription
					{
						Text = StringResources.GIDS_CANCEL,
						IsCancel = true,
						Result = LDMessageBoxResult.Cancel
					}
				});
			if (result == MessageBoxResult.Yes)
			{
				var rename = new RenameDlg(
					StringResources.GIDS_RENAME_PROPERTY_FILE, Path.GetFileNameWithoutExtension(fileName));
				// If the rename dialog is dismissed, the already shortened name stays in use.
				if (rename.ShowDialogSafe() == true)
				{
					fileName = rename.FileName;
					// Spaces are removed again so a typed name follows the same rule as names
					// taken from the file.
					fileName = fileName.Replace(" ", "");
				}
			}
			else if (result== MessageBoxResult.Cancel)
			{
				return;
			}
		}

		// Only the .ldsys and .ldset paths reach this with four types. The dialog's checked types
		// replace the candidate list, so unchecking all of them imports nothing.
		if (meterTypeList.Count > 1)
		{
			using var dialog = new ImportSettingsDialogViewModel(fileName, meterTypeList);
			response = ImportSettingsDialog.ShowDialog(dialog) == true;
			meterTypeList = dialog.AvailableMeterTypes.Where(t => t.Selected).Select(t => t.Type).ToList();
		}

		if (response)
		{
			// Each meter type gets its own copy under its own settings folder. A refusal or
			// failure for one type does not stop the others.
			foreach (var meterType in meterTypeList)
			{
				settingsPath = GetPathProgData.GetSettingsPathByMeterType(
					meterType, supported);
				settingsPath = Path.Combine(settingsPath, fileName + ext);
				var save = true;
				if (File.Exists(settingsPath))
				{
					// An existing file named Active or Default is never replaced by an import. The
					// user is only told, and that target is skipped.
					if (fileName == "Active" || fileName == "Default")
					{
						MsgBox.Show(
							StringResources.GIDS_NO_OVERWRITE_DEFAULT_PROP, "",
							MessageBoxButton.OK, MessageBoxImage.None);
						save = false;
					}
					else
					{
						// For any other existing name, the overwrite question names both the file
						// and the meter type, so the user can answer per target.
						if (MsgBox.Show(
							    string.Format(
								    StringResources.GIDS_OVERWRITE_PROPERTY_FILE,
								    Path.GetFileNameWithoutExtension(settingsPath),
								    meterType.GetDisplayString()), StringResources.GIDS_OVERWRITE, MessageBoxButton.YesNo,
							    MessageBoxImage.None) == MessageBoxResult.Yes)
							save = true;
						else
							save = false;
					}
				}

				if (save)
				{
					try
					{
						// This tests the original picked file's extension, not the internal one.
						// Only true .ldset files go through the unbundler; .ldsys and .ldhvm are
						// copied byte for byte.
						if (Path.GetExtension(openFileDialog.FileName) == ".ldset")
						{
							ImportLdSetBundle(openFileDialog.FileName, settingsPath);
						}
						else
						{
							File.Copy(openFileDialog.FileName, settingsPath, true);
						}
						// Sent after every successful target, so a multi-type import sends one
						// message per meter type written.
						WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", null));
					}
					catch (Exception exception)
					{
						// The exception text is appended straight after the resource string, and
						// the loop continues with the next meter type.
						MsgBox.Show(StringResources.GIDS_FAILED_TO_IMPORT_PROPERTY_FILE + exception.Message,
							"");
					}
				}
			}
		}
	}

	/// <summary>
	///   A file that bundles .ldset with an embedded file .et_s which contains the event trigger information.
	///   In that case we need to unbundle the file.
	/// </summary>
	private void ImportLdSetBundle(string importFileName, string newPathAndName)
	{
		// Stays false when the file is not a bundle. In that case the file is copied as a whole
		// after the read stream is closed.
		bool unbundle = false;
		using (var stream = File.OpenRead(importFileName))
		{
			var contents = new List<byte[]>();
			var fileNames = new List<string>();
			if (FileBundler.UnBundleFileSet(stream, contents, fileNames))
			{
				// Each embedded part keeps its own extension but takes the target's folder and
				// base name. For a target ".../MyRoom.s", an embedded "x.et_s" is written as
				// ".../MyRoom.et_s".
				for (int i = 0; i < contents.Count; i++)
				{
					File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(newPathAndName),
						                   Path.GetFileNameWithoutExtension(newPathAndName) + Path.GetExtension(fileNames[i])),
						contents[i]);
				}
				unbundle = true;
			}
		}

		if (!unbundle)
		{
			File.Copy(importFileName, newPathAndName, true);
		}
    }

	/// <summary>
	/// Exports whichever property set is current. Its internal extension decides the exchange
	/// extension, the dialog filter and the source folder. The exported copy is then written either
	/// by bundling (.ldset) or by a plain copy.
	/// </summary>
	private void ExportPropertyFile_Click(object sender, RoutedEventArgs e)
    {
        var detectedFactoryOrCurrentProperties = SetupManager.WhichPropertyType == PropertyType.System || !SetupManager.IsMeasurementPropertiesOpen;
        var propsInt = detectedFactoryOrCurrentProperties ? 2 : 0; // 2 = Recently Detected (Factory Properties), 0 = Measurement Properties

        // The check for an empty name runs after the extension is read, so nothing below runs
        // without a selected property file.
        var spFileName = SetupManager.PropertiesObjects[propsInt].FileName;
        var fileExt = Path.GetExtension(spFileName);
        if (string.IsNullOrEmpty(spFileName))
        {
            MsgBox.Show(StringResources.GIDS_SELECT_PROPERTY_FILE);
            return;
        }

        // The selected model decides the source folder, except for .hp/.hpd files, which switch to
        // the HVM200 below.
        MeterType meterType = SetupManager.ConvertSelectToMeterType(SetupManager.PcSelectedModelIndex);
        var supported = false;
        string filter;
        switch (fileExt)
        {
            case ".sp": // System files of the SLM models
                filter = "(System.ldsys) | *.ldsys";
                fileExt = ".ldsys";
                supported = true;
                break;
            // High-performance property files are always exported for the HVM200 (the HVM settings folder), whatever
            // model is selected.
            case ".hp":
            case ".hpd":
                meterType = MeterType.HVM200;
                filter = "(Settings.ldhvm) | *.ldhvm";
                fileExt = ".ldhvm";
                break;
            case ".s":
            case ".f":
            case ".r":
            // .s, .f, .r and any unknown extension are all exported as .ldset, which is then built
            // as a bundle rather than copied.
            default:
                filter = "(Settings.ldset) | *.ldset";
                fileExt = ".ldset";
                break;
        }

        filter = StringResources.GIDS_PROPERTY_FILES + @" " + filter;
        // supported is only true for .sp, which makes the source the system settings folder rather
        // than the measurement one.
        var propertyPath = GetPathProgData.GetSettingsPathByMeterType(meterType, supported);
        var pathAndName = Path.Combine(propertyPath, spFileName);
        // The bare name only seeds the save dialog. pathAndName above still holds the full source
        // path with its internal extension.
        spFileName = Path.GetFileNameWithoutExtension(spFileName);
        var saveFileDialog = new SaveFileDialog
        {	// This reads from Measurement Settings
            OverwritePrompt = true,
            Title = StringResources.GIDS_EXPORT_PROPERTY_FILE,
            InitialDirectory = propertyPath,
            FileName = spFileName,
            Filter = filter
        };
        if (saveFileDialog.ShowDialogSafe(this) == true)
        {
            var directory = Path.GetDirectoryName(saveFileDialog.FileName);
            var filename = Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
            // Drops everything after the first dot and forces the exchange extension. If the user
            // types "Room.v2.ldset", the output is "Room.ldset".
            filename = filename.Split('.')[0];
            filename += fileExt;
            var outgoingFileName = Path.Combine(directory!, filename);

            try
            {
                if (fileExt == ".ldset")
                {
                    // Only the base name of pathAndName is used by the bundler, so the .f or .r
                    // extension of the source does not carry into the bundle's file names.
                    ExportLdSetBundle(pathAndName, outgoingFileName);
                }
                else
                {
                    File.Copy(pathAndName, outgoingFileName, true);
                    // File.Copy carries the source's attributes over, so a read-only settings file
                    // would otherwise give a read-only export.
                    File.SetAttributes(outgoingFileName, File.GetAttributes(outgoingFileName) & ~FileAttributes.ReadOnly);
                }
            }
            catch (Exception exception)
            {
                exception.ToFullExceptionString();
                MsgBox.Show(StringResources.GIDS_FAILED_TO_EXPORT_PROPERTY_FILE + Environment.NewLine + exception.Message);
            }
        }
    }

    /// <summary>
    ///   For .ldset files. We actually need to save 2 files, the .s and the .et_s (if there is one)
    /// </summary>
    /// <param name="exportFilename"></param>
    /// <param name="outgoingFileName"></param>
    private void ExportLdSetBundle(string exportFilename, string outgoingFileName)
    {
        // File.Create truncates any existing file at the target before the bundle is written into
        // it.
        using (var stream = File.Create(outgoingFileName))
        {
            var folderName = Path.GetDirectoryName(exportFilename);
            // Despite its name, this holds the source's base name without extension. Both bundled
            // names are built from it.
            var ext = Path.GetFileNameWithoutExtension(exportFilename);
            string settingsFileName = ext + ".s";
            string eventTriggerFileName = ext + ".et_s";
            // The pair is read from the source's folder and written into the one stream, so the
            // exported .ldset carries the settings and the event triggers together.
            FileBundler.BundleFileSet(folderName, stream, settingsFileName, eventTriggerFileName);
        }
    }

    /// <summary>
    /// Lets the user pick an .ldbin or .ld7 data file and passes its full path to
    /// ExtractProperties. Cancelling the dialog does nothing.
    /// </summary>
    private void ExtractPropertyFile_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            DefaultExt = "*.ldbin; *.ld7",
            AddExtension = true,
            Filter = "BrireTo Data Files (*.ldbin) (*.ld7)| *.ldbin; *.ld7" +
                     "|LDbin Files (*.ldbin)|*.ldbin|Spartan/SoundExpert (*.ld7)|*.ld7",
            InitialDirectory = App.DefFilesPath
        };
        if (openFileDialog.ShowDialogSafe(this) == true)
        {
            var filename = openFileDialog.FileName;
            ExtractProperties(filename);
        }
    }

    /// <summary>
    /// Reads the records held in a data file and writes settings files for each record it
    /// recognises. Each handled record gets its own result message. A translation that ended
    /// neither in Success nor Canceled still writes files, but the messages report issues.
    /// </summary>
    private void ExtractProperties(string filename)
    {
        var response = true;
        var translateFileHadIssues = false;
        TranslateManager translateManager = new TranslateManager();
        IList<ILDRecord>? ldRecords = null;
        try
        {
            var type = TranslatorBase.GetTranslateFileType(filename);
            var respType = translateManager.ExtractProperties(type, filename);
            // A Canceled response does not count as an issue, so it still leads to the success
            // message for each record written.
            translateFileHadIssues = respType.Item1.Response != ServiceResponse.Success &&
                                     respType.Item1.Response != ServiceResponse.Canceled;
            ldRecords = respType.Item2;
        }
        catch (Exception exception)
        {
            MsgBox.Show(
                StringResources.GIDS_propertiesNotExtracted,
                StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
            _logGeneral.Write(LogLevel.Error, string.Format(
                                  "The properties could not be extracted from the file {0}\n\nException: {1}", filename,
                                  exception.Message));
        }

        if (ldRecords != null)
        {
            try
            {
                // An exception thrown while handling any record goes to the outer catch, which
                // ends the loop, so later records are not written.
                foreach (var ldRecord in ldRecords)
                {
                    if (ldRecord is SlmRecord slmRecord)
                    {
                        var directory = GetPathProgData.GetSettingsPathByMeterType(slmRecord.MeterType, false);
                        // The ldbin's filename is actually a serial number. Causes issues to leave the first part
                        var setName = Path.GetFileNameWithoutExtension(slmRecord.DataFileName).Replace(".", "");
                        // The mode picks the extension in the same way the import does for .ldset:
                        // RT60 gives ".r", Fft gives ".f", and anything else gives ".s".
                        var ext = ".s";
                        switch (slmRecord.Mode)
                        {
                            case InstrumentMode.Slm:
                                ext = ".s";
                                break;
                            case InstrumentMode.Fft:
                                ext = ".f";
                                break;
                            case InstrumentMode.RT60:
                                ext = ".r";
                                break;
                            default:
                                ext= ".s";
                                break;

                        }
                        // Long names are cut to SlmConstants.MaxSettingsFileLength without asking,
                        // unlike the import, which offers a rename.
                        if (setName.Length > SlmConstants.MaxSettingsFileLength)
                        {
                            setName = setName.Substring(0, SlmConstants.MaxSettingsFileLength);
                        }
                        var setPath = Path.Combine(directory, setName + ext);
                        var url = $"http://{SetupManager.IpAddress}:{SetupManager.Port}";
                        // The setup manager is switched to the record's meter type before the
                        // saves below, which pass it the record and a URL built from its current
                        // address and port.
                        SetupManager.SwitchDirectToMeterType(slmRecord.MeterType);
                        try
                        {
                            // Plain assignment resets the result for each record, so a failure on
                            // an earlier record does not mark this one as failed.
                            response = SetupManager.SavePropertyFile(slmRecord, PropertyType.Measurement, url, setPath);
                            // Write the Event Trigger file if EventTriggers are present in record.
                            if (slmRecord.EventTriggers != null && slmRecord.EventTriggers.Count > 0  && slmRecord.Mode == InstrumentMode.Slm)
                            {
                                ext = ".et_s";
                                setPath = Path.Combine(directory, setName + ext);
                                response &= SerializeEventTriggers(slmRecord.EventTriggers, setPath);
                            }
                            else if (slmRecord.EventTriggers != null && slmRecord.EventTriggers.Count > 0 && slmRecord.Mode == InstrumentMode.Fft)
                            {
                                ext = ".et_f";
                                setPath = Path.Combine(directory, setName + ext);
                                response &= SerializeEventTriggers(slmRecord.EventTriggers, setPath);
                            }
                            // The same name is saved a second time as system properties (.sp) in
                            // the system settings folder.
                            directory = GetPathProgData.GetSettingsPathByMeterType(slmRecord.MeterType, true);
                            ext = ".sp";
                            setPath = Path.Combine(directory, setName + ext);
                            // The non-short-circuit & makes sure the system file is saved even
                            // when the measurement or trigger save already failed.
                            response = SetupManager.SavePropertyFile(
                                           slmRecord, PropertyType.System, url, setPath) &
                                       response;
                        }
                        catch
                        {
                            // A throw during any of the saves marks only this record as failed. It
                            // does not reach the outer catch, so the next record is still
                            // processed.
                            response = false;
                        }

                        // Sent whatever the result, so a list of files can be refreshed even after
                        // a partial write.
                        WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", null));
                        if (response)
                        {
                            if (translateFileHadIssues)
                            {
                                MsgBox.Show(
                                    string.Format(StringResources.GIDS_propertiesExtractedWithIssues, setName),
                                    StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                MsgBox.Show(
                                    string.Format(StringResources.GIDS_propertiesExtractedSuccessfully, setName),
                                    StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        else
                        {
                            MsgBox.Show(
                                string.Format(StringResources.GIDS_propertiesExtractedWithErrors, setName),
                                StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }

                    else if (ldRecord is SpartanRecord spartanRecord)
                    {
                        string directory = string.Empty;
                        string ext = string.Empty;
                        // 730 records go to the "spartan" setups folder as .sps, and X21 records
                        // go to the "X21" setups folder as .sls. The file name comes from the
                        // source data file, not from the record.
                        if (spartanRecord.MeterType.Is730())
                        {
                            directory = MainWindowVM.DevicePanelVM.DataStoreProvider.GetPathProvider()
                                .Setups("spartan");
                            ext = ".sps";

                        }
                        else if (spartanRecord.MeterType.IsX21())
                        {
                            directory = MainWindowVM.DevicePanelVM.DataStoreProvider.GetPathProvider()
                                .Setups("X21");
                            ext = ".sls";
                        }
                        directory = Path.Combine(directory, Path.GetFileNameWithoutExtension(filename) + ext);
                        // The record's settings are written as text in JSON form, replacing any
                        // file of the same name.
                        var json = spartanRecord.GetSettingsFromRecord().ToString();
                        File.WriteAllText(directory, json);
                        if (translateFileHadIssues)
                        {
                            MsgBox.Show(
                                string.Format(StringResources.GIDS_extractPropertyFileFileIssuesMsg, directory),
                                StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MsgBox.Show(
                                string.Format(StringResources.GIDS_extractPropertyFileFileSuccessMsg, directory),
                                StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                    }
                }
            }
            catch(Exception exception)
            {
                exception.ToFullExceptionString();
                MsgBox.Show(
                    StringResources.GIDS_propertiesNotExtracted + Environment.NewLine + exception.Message,
                    StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                _logGeneral.Write(LogLevel.Error, string.Format(
                                      "The properties could not be extracted from the file {0}\n\nException: {1}", filename,
                                      exception.Message));
            }
        }
    }

    /// <summary>
    ///   Write the Event Trigger config in a manner similar to .ldset files.
    /// </summary>
    /// <param name="eventTriggers"></param>
    private bool SerializeEventTriggers(IList<EventTriggerConfig_t> eventTriggers, string destFileName)
	{
		bool success = true;
		try
		{

			//     10    8   tage  size   array
			//  |------|----|----|----|-----------|
			//
			//  each_array_member = 
			//     12    tage   size  array
			//  |-------|----|-----|----------|
			//
			//     24  = sizeof(EventTriggerConfig_t)
            //     12 = prepend when saving to temp buffer (condition_logic_t 4 bytes len instead of bit-enum code_t)
			var eventTriggerSize = (Marshal.SizeOf<EventTriggerConfig_t>() + 12) * eventTriggers.Count;
			// The 16 extra bytes are the four 4-byte header fields written below. Each trigger
			// takes (struct size + 12) bytes; for two 24-byte triggers, eventTriggerSize is 72 and
			// the buffer is 88 bytes.
			var buffer = new byte[eventTriggerSize + 16];
			var offset = 0;
			Array.Copy(BitConverter.GetBytes(16), 0, buffer, 0, 4); // Array Header - mimics extra fields of a sub-array in .ldbin.
			offset += 4;
			Array.Copy(Encoding.ASCII.GetBytes("TRIG"), 0, buffer, offset, 4);							// Tag Value
			offset += 4;
			Array.Copy(BitConverter.GetBytes(1), 0, buffer, offset, 4); // Type used for Arrays
			offset += 4;
			// The length field counts only the trigger entries, not this 16-byte header.
			Array.Copy(BitConverter.GetBytes(eventTriggerSize), 0, buffer, offset, 4); // Length
			offset += 4;
			for (var i = 0; i < eventTriggers.Count; ++i)
			{
				// If a serialized trigger is longer than Marshal.SizeOf reports, the copy runs
				// past the buffer. The resulting exception is caught below and the method returns
				// false.
				var triggerBuffer = PrependEventTriggerHeader(eventTriggers[i]);
				Array.Copy(triggerBuffer, 0, buffer, offset, triggerBuffer.Length);
				offset += triggerBuffer.Length;
			}

            // The file is only written after the whole buffer is built, so a failure while
            // building leaves any earlier file untouched.
            File.WriteAllBytes(destFileName, buffer);
        }
        catch
        {
            success = false;
        }

        return success;
    }

    /// <summary>
    ///   Uses new logic to write the event trigger to mimic the way it's appended into the property settings.
    /// </summary>
    /// <param name="eventTrigger"></param>
    /// <returns></returns>
    private byte[] PrependEventTriggerHeader(EventTriggerConfig_t eventTrigger)
    {
        // Each entry is laid out as a 12-byte header (the int 12, the trigger's tag as an int, the
        // serialized length) followed by the serialized struct itself.
        var tmp = TaldeFen.StructToByteArray(eventTrigger);
        var buffer = new byte[12 + tmp.Length /* 12 = block size, tag and length header */];

        Array.Copy(BitConverter.GetBytes(12), 0, buffer, 0, 4);
        Array.Copy(BitConverter.GetBytes((int)eventTrigger.tag), 0, buffer, 4, 4);
        Array.Copy(BitConverter.GetBytes(tmp.Length), 0, buffer, 8, 4); // Length
        Array.Copy(tmp, 0, buffer, 12, tmp.Length);

        return buffer;
    }

    /// <summary>
    /// Only spreadsheet and FFT tabs can be saved from this menu. For any other selected tab, the
    /// click does nothing.
    /// </summary>
    private void MenuSaveDataFile_Click(object sender, RoutedEventArgs e)
    {
        if (MainWindowTabs.SelectedItem is XlsxFileViewModel xlsxFileViewModel)
        {
            SaveDataFile(xlsxFileViewModel, false, FileSaveMode.Manual);
        }
		else if (MainWindowTabs.SelectedItem is FftFileViewModel fftFileViewModel)
		{
			SaveDataFile(fftFileViewModel, false,  FileSaveMode.Manual);
		}
	}
}
