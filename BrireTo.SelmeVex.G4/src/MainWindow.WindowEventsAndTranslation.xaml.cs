/*
 * Handles the main window's lifecycle events, keyboard shortcuts, tab dragging, file-open menu
 * commands and the translation and export of data files. Menu handlers collect paths from file or
 * folder dialogs and pass each one to OpenFile. TranslateAndExportFile runs TranslatorModel on a
 * background task, then CreateExportFiles writes the XLSX, JSON, CSV and audio outputs from the
 * translated records. ShowProcGears and HideProcGears share the static s_procGearIds set, so the
 * processing message stays up while any operation is still running. Modifier-key flags are kept
 * across key events, and _printPdfBrowser lives from Loaded until OnClosed.
 */
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Win32;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Environment = System.Environment;
using IDataObject = System.Windows.IDataObject;
using IDisposable = System.IDisposable;
using IServiceProvider = global::System.IServiceProvider;
using Keyboard = System.Windows.Input.Keyboard;
using KeyboardDevice = System.Windows.Input.KeyboardDevice;
using LDResources = BrireTo.SDK.MimeMex.Properties.Resources;
using Math = System.Math;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
	#region MyRegion
	/// <summary>
	/// Persists the window size .
	/// </summary>
	private void PersistWindowSettings()
	{
		// When App.ResetSize is set, the stored size goes back to VIEW_WIDTH by VIEW_HEIGHT and
		// the state to Normal. The early return stops the clamp below from overwriting those
		// values with the current size.
		if (App.ResetSize)
		{
			App.Options.Set("Position", "Width", VIEW_WIDTH);
			App.Options.Set("Position", "Height", VIEW_HEIGHT);

			// Reset state too
			App.Options.Set("Position", "State", WindowState.Normal);

			return;
		}

		// Casting truncates, then each side is raised to at least 816 by 600. For example, a width
		// of 700.6 is stored as 816 and a width of 1024.9 as 1024.
		var width = Math.Max((int)Width, 816);
		var height = Math.Max((int)Height, 600);
		App.Options.Set("Position", "Width", width);
		App.Options.Set("Position", "Height", height);

		// A minimized state is not stored, so the last saved Normal or Maximized state is kept.
		if (WindowState != WindowState.Minimized)
			App.Options.Set("Position", "State", WindowState);
	}
	#endregion

	#region Window Events
	/// <summary>
	/// Persists the file and window settings before closing the window.
	/// </summary>
	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);

		// Cleanup up the chromium instance that was used for printing
		if (_printPdfBrowser is not null)
		{
			// The underlying browser is force-closed only if it was created, then the control is
			// disposed. Setting the field to null lets CreatePrintingBrowser build a new one.
			if (!_printPdfBrowser.IsDisposed)
			{
				if (_printPdfBrowser.IsBrowserInitialized)
					_printPdfBrowser.GetBrowser()?.CloseBrowser(true);
				_printPdfBrowser.Dispose();
			}

			_printPdfBrowser = null;
		}

		// Only a concrete ConnectionService is disposed here; any other implementation behind
		// App.ConnectionService is left alone.
		if (App.ConnectionService is ConnectionService connectionService)
			connectionService.Dispose();

		MainWindowVM?.Close();
	}

	/// <summary>
	/// Creates the printing browser.
	/// </summary>
	private void CreatePrintingBrowser()
	{
		// The null guard means only one print browser is ever created per window. It sits in
		// MainGrid at 1 by 1 pixel with zero opacity, so it is part of the visual tree without
		// being seen.
		if (_printPdfBrowser == null)
		{
			_printPdfBrowser = new LDChromiumWebBrowser
			{
				Address = @"about:blank",
				Name = "PrintPdfBrowser",
				CleanupElement = this,
				Width = 1,
				Height = 1,
				Opacity = 0
			};

			// OneWayToSource pushes the control's WebBrowser value into the PrintPdfBrowser
			// property of the DataContext, so the view model receives the browser instance but
			// never writes it back.
			_printPdfBrowser.SetBinding(ChromiumWebBrowser.WebBrowserProperty, new Binding("PrintPdfBrowser")
			{
				Mode = BindingMode.OneWayToSource
			});

			MainGrid.Children.Add(_printPdfBrowser);
		}
	}

	/// <summary>
	/// Shows a dialog view model through the dialog service; on the UI thread its handler shows the
	/// window modally, so the view model's Result is set when this returns.
	/// </summary>
	private void ShowDialog(BrireTo.SDK.LDDialogServiceStd.Interface.ICustomDialogViewModel viewModel) => _ = DialogService.InvokeCustom(viewModel);

	/// <summary>
	/// Makes sure the player dialog can't hide behind the main window.
	/// </summary>
	protected override void OnActivated(EventArgs e)
	{
		// Runs on every activation: an open player dialog is closed before the base handler runs.
		if (AudioPlayerDialog.IsOpen)
			AudioPlayerDialog.ClosePlayer();

		base.OnActivated(e);
	}

	/// <summary>
	/// Forces charts to resize.
	/// </summary>
	protected override void OnStateChanged(EventArgs e)
	{
		// The flag is raised on every state change (minimize, maximize, restore), not only on a
		// drag-resize.
		MainWindowSizeChanged = true;
		base.OnStateChanged(e);
	}

	/// <summary>
	/// This is related to setup manager and the way we have to handle showing it in the drag event.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void TabControlExt_DragStart(object sender, TabControlExtDragEventArgs e)
	{
		// The setup manager tab is recognised by its header string. Dragging it is canceled, while
		// dragging any other tab sets tabMoveSuspendUnload instead.
		var tab = (BaseViewModel)((TabControlExt)e.Source).SelectedItem;
		if (tab.Header == LDResources.GIDS_SETUP_MANAGER)
		{
			e.Cancel = true;
		}
		else
		{
			tabMoveSuspendUnload = true;
		};
	}


	private void TabControlExt_Drop(object sender, DragEventArgs e)
	{
		// If a dragged tab landed in front of the setup manager, it is moved to index 1, which
		// puts the setup manager back first; for example, [X, Setup, A] becomes [Setup, X, A].
		if (MainWindowVM.MeterCollection[0].Header != LDResources.GIDS_SETUP_MANAGER)
		{
			var tab = MainWindowVM.MeterCollection[0];
			MainWindowVM.MeterCollection.RemoveAt(0);
			MainWindowVM.MeterCollection.Insert(1, tab);
		}
	}

	/// <summary>
	/// MainWindow_Loaded event handler
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		//  when not exporting, open any files given on the command line and apply the selected language
		if (!_cmdLine.ExportSoundRecords && !_cmdLine.ExportXlsxRecords && !_cmdLine.ExportXmlRecords && !_cmdLine.ExportUsbRecords && !_cmdLine.ExportCsvRecords)
		{
			// Index 0 is skipped because the loop starts at 1. Only arguments that contain a
			// backslash and name an existing file are opened, each one fire-and-forget so the loop
			// does not wait. An exception for one argument is logged and the loop goes on to the
			// rest.
			var args = LDEnvironmentLegacy.CommandLineArgs;


			for (var i = 1; i < args.Count(); i++)
			{
				try
				{
					if (args[i].Contains(@"\") && File.Exists(args[i]))
					{
						OpenFile(args[i]).SafeFireAndForget();
					}
				}
				catch (Exception ex)
				{
					_logGeneral.Write(LogLevel.Warning, $"Invalid file name found in command line parameters: {ex.Message}", LogOutputType.LogFile);
				}
			}

			// The stored culture, with "pc" as the default, is applied after the file opens have
			// been started.
			var culture = App.Options.Get("Options", "SelectedCulture", "pc");

			SetLanguageSelection(culture);
		}

		//  a command-line export runs the export its tag names (App.ExportFilesParms), then closes silently
		if (_cmdLine.CommandLineMode)
		{
			// With parameter errors Initialize has reported them and is closing the window.
			if (_cmdLine.CommandLineParamErrors)
				_logCommandLine.Write(LogLevel.Info, "Command-line parameters had errors: nothing exported.");
			else if (_cmdLine.ExportSoundRecords)
				ExportSoundRecords(App.ExportFilesParms);
			else if (_cmdLine.ExportUsbRecords)
				await ExportArchiveToXml(App.ExportFilesParms);
			else if (_cmdLine.ExportXlsxRecords || _cmdLine.ExportXmlRecords || _cmdLine.ExportCsvRecords)
				await ExportLdbinFile(App.ExportFilesParms);
			// After the selected export finishes, or when parameter errors skipped it, the window
			// closes with _closeSilently set.
			_closeSilently = true;
			this.Close();
		}
		else
		{
			var app = App.Current as App;
			if (app is not null)
			{
				// In interactive mode, a background task waits 5 seconds and then, if
				// app.PathErrors has entries, lists them and asks the user. A Yes answer queues
				// OpenOptionsDlg onto the UI thread.
				Task.Run(async () =>
				{
					await Task.Delay(5000);
					if (app.PathErrors.Any())
					{
						if (MsgBox.Show(string.Format(LDResources.GIDS_INVALID_STRING_IN_SETTINGS, string.Join(Environment.NewLine, app.PathErrors)), "", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
						{
							_dispatcherHelper.CheckBeginInvokeOnUi(() => OpenOptionsDlg()).SafeFireAndForget();
						}
					}
					return;
				});
			}
		}

		CreatePrintingBrowser();
	}
	#endregion

	#region Keys
	protected override void OnPreviewKeyUp(KeyEventArgs e)
	{
		// Left and right variants share one flag, so releasing either Shift or either Ctrl clears
		// that flag.
		switch (e.Key)
		{
			case Key.LeftShift:
			case Key.RightShift:
				_shiftKeyDown = false;
				break;

			case Key.RightCtrl:
			case Key.LeftCtrl:
				_ctrlKeyDown = false;
				break;
		}

		// WPF reports Alt and Alt-combinations as Key.System, with the real key in SystemKey. The
		// intercepter, resolved from Ioc on each release, decides whether the event counts as
		// handled.
		if (e.Key == Key.System)
		{
			KeyInteractionIntercepter _legKeyHandler = Ioc.Default.GetService<KeyInteractionIntercepter>();
			e.Handled = _legKeyHandler.InterceptKeyUp(e.SystemKey);
		}

		base.OnPreviewKeyUp(e);
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.LeftShift:
			case Key.RightShift:
				_shiftKeyDown = true;
				break;

			case Key.RightCtrl:
			case Key.LeftCtrl:
				_ctrlKeyDown = true;
				break;
		}

		// Ctrl+Shift+F12 toggles the debug console on or off.
		if (e.Key == Key.F12 && _ctrlKeyDown && _shiftKeyDown)
		{
			if (ConsoleHelper.ConsoleIsActive)
				ConsoleHelper.ReleaseConsole();
			else
				ConsoleHelper.GetConsole();
		}

		// Ctrl+Shift+F9 starts a database sync for the selected tab without awaiting it. The "as"
		// cast passes null when the selected tab is not a MeterViewModel.
		if (e.Key == Key.F9 && _ctrlKeyDown && _shiftKeyDown)
		{
			var mvm = MainWindowVM.MeterCollection[MainWindowVM.SelectedIndex] as MeterViewModel;
			MainWindowVM.SyncDatabases(mvm, false).SafeFireAndForget();
		}

		base.OnPreviewKeyDown(e);
	}
	#endregion

	#region Modes of processing work

	#region Normal Mode - xlsx printing
	/// <summary>
	/// Translates and loads the file.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The <see cref="DisplayFileEventArgs"/> instance containing the event data.</param>
	private async void TranslateAndLoadFileHandler(object sender, DisplayFileEventArgs e)
	{
		// Forwards the event flags. cmdLineMode, the destination and multipleFolders take their
		// defaults, so the XLSX path is derived from the source file.
		await TranslateAndExportFile(e.FileToTranslate, e.ExportToXlsx, e.ExportToJson, e.ExportToCsv, e.ExportSoundRecs, e.DisplayXlsxFile, e.FileWasDownloaded, e.AutoMergeHvm100Recs);
	}
	#endregion

	#region Used by commandlineprocessingviewmodel

	/// <summary>
	/// This method is used to export to xlsx when in command line mode
	/// </summary>
	/// <param name="fileToTranslate">the file to export</param>
	/// <param name="exportName">The full path for export file</param>
	/// <returns></returns>
	public async Task<(bool validFiles, IList<string> xlsxFiles, IList<ILDRecord> dataRecords)> TranslateAndExportFileToXlsx(string fileToTranslate, string exportName)
	{
		// Fixed settings: XLSX only, no display, and the caller supplies the destination, so
		// CreateExportFiles does not build a default name.
		return await TranslateAndExportFile(fileToTranslate: fileToTranslate, exportToXlsx: true, exportToJson: false, exportToCsv: false, exportSoundRecords: false, displayFile: false,
				fileWasDownloaded: false, automergeHvm100: false, cmdLineMode: false, destinationPathAndFile: exportName, multipleFolders: false);
	}
	#endregion

	#region Common to above two - translation

	/// <summary>
	/// Translates and/or exports the file
	/// </summary>
	/// <param name="fileToTranslate"></param>
	/// <param name="exportToXlsx"></param>
	/// <param name="exportToJson"></param>
	/// <param name="exportToCsv"></param>
	/// <param name="exportSoundRecords"></param>
	/// <param name="displayFile"></param>
	/// <param name="fileWasDownloaded"></param>
	/// <param name="automergeHvm100"></param>
	/// <param name="cmdLineMode"></param>
	/// <param name="destinationPathAndFile"></param>
	/// <returns></returns>
	private async Task<(bool validFiles, IList<string> xlsxFiles, IList<ILDRecord> dataRecords)> TranslateAndExportFile(
		string fileToTranslate,
		bool exportToXlsx,
		bool exportToJson,
		bool exportToCsv,
		bool exportSoundRecords,
		bool displayFile,
		bool fileWasDownloaded = false,
		bool automergeHvm100 = false,
		bool cmdLineMode = false,
		string destinationPathAndFile = "",
		bool multipleFolders = false)
	{
		//  tells the calling method if any valid files were found
		var validFiles = false;
		// Both outputs stay null when the file is already open or the translation fails.
		IList<string> xlsxFiles = null;
		IList<ILDRecord> dataRecords = null;

		// If a tab already shows an XlsxFileViewModel for this exact FileName, that tab is
		// selected and nothing is translated again. Tabs of other types become null through "as"
		// and are skipped by the "?." comparison.
		var xlsxPathToLoad = MainWindowVM.MeterCollection.Select(m => m as XlsxFileViewModel).FirstOrDefault(x => x?.FileName == fileToTranslate);

		if (xlsxPathToLoad is not null)
		{
			await Dispatcher.BeginInvoke(new Action<XlsxFileViewModel>(SelectTheTab), xlsxPathToLoad);
		}
		else
		{
			if (cmdLineMode)
			{
				_logCommandLine.Write(LogLevel.Info, $"...Translating file: {fileToTranslate}{Environment.NewLine}", LogOutputType.LogFile);
			}

			var dataStoreProvider = Ioc.Default.GetService<IDataStoreProvider>();
			var mmProtection = Ioc.Default.GetService<MarineMammalsProtection>();
			TranslatorModel translatorModel = new(MainWindowVM.MeterCollection, App.DefFilesPath, dataStoreProvider, mmProtection);
			// The ldbin starting value is replaced at once by the type taken from the file name.
			var fileType = ExportFileType.ldbin;
			fileType = TranslatorBase.GetExportFileType(fileToTranslate);

			int id = 0;
			// Translation and export run on a thread-pool task. ShowProcGears marshals to the UI
			// thread and returns the id that the final continuation passes to HideProcGears.
			// displayFile and exportToXlsx go in by ref, so the translator can change them before
			// CreateExportFiles reads them. A canceled translation counts as not valid.
			await Task.Run(async () =>
			{
				id = await ShowProcGears();
				// The translator's records are what the exports and the tab are built from (as 005 does).
				validFiles = translatorModel.TranslateFile(fileToTranslate, fileType, out dataRecords, out bool canceled, ref displayFile, ref exportToXlsx, automergeHvm100, cmdLineMode) && !canceled;
				bool result = false;
				if (validFiles)
					CreateExportFiles(fileToTranslate, exportToXlsx, exportToJson, exportToCsv, exportSoundRecords, displayFile, cmdLineMode,
						destinationPathAndFile, out xlsxFiles, dataRecords, translatorModel, fileType, out result, multipleFolders);
				if (validFiles && displayFile)
					Dispatcher.Invoke(() => RecentFileList.InsertFile(fileToTranslate));
				return result;
			}).ContinueWithAsync(result =>
			{
				// The definition file is checked and removed only after a successful export, and
				// never in command-line mode.
				if (result && (!cmdLineMode))
				{
					App.CheckAndRemoveDefFile(fileType);
				}
				return true;
			}).ContinueWithAsync((t) =>
			{
				// The processing indicator is hidden in the last continuation, after the export
				// and the cleanup step.
				HideProcGears(id);
				return Task.CompletedTask;
			});
		}
		// validFiles is true once the file translated and was not canceled.
		return (validFiles, xlsxFiles, dataRecords);
	}

	/// <summary>
	/// Creates the export files.
	/// </summary>
	/// <param name="fileToTranslate">The file to translate.</param>
	/// <param name="exportToXlsx"></param>
	/// <param name="exportToCsv"></param>
	/// <param name="exportSoundRecords"></param>
	/// <param name="displayFile"></param>
	/// <param name="cmdLineMode"></param>
	/// <param name="destinationPathAndFile"></param>
	/// <param name="xlsxFiles"></param>
	/// <param name="translatorModel"></param>
	/// <param name="fileType"></param>
	/// <param name="result">if set to <c>true</c> [result].</param>
	private string CreateExportFiles(string fileToTranslate, bool exportToXlsx, bool exportToJson, bool exportToCsv, bool exportSoundRecords, bool displayFile, bool cmdLineMode,
									 string destinationPathAndFile, out IList<string> xlsxFiles, IList<ILDRecord> dataRecords, TranslatorModel translatorModel, ExportFileType fileType, out bool result, bool multipleFolders = false)
	{
		result = false;
		xlsxFiles = null;

		// The default destination uses the source folder and name with .xlsx; for example,
		// C:\data\run1.ldbin becomes C:\data\run1.xlsx.
		if (string.IsNullOrEmpty(destinationPathAndFile))
		{
			destinationPathAndFile = Path.Combine(Path.GetDirectoryName(fileToTranslate), Path.GetFileNameWithoutExtension(fileToTranslate) + ".xlsx");
		}

		// Marine-mammal processing and temporary XLSX creation happen only when XLSX, CSV or
		// display output is wanted.
		if (exportToXlsx || exportToCsv || displayFile)
		{
			try
			{
				// saving any marine mammals results to the files
				foreach (var r in dataRecords)
				{
					// Each SlmRecord is checked on its own. Processing is skipped when GetMethod
					// returns NotEnabled.
					if (r is SlmRecord sr)
					{
						// test for and handle marine mammals proctocol
						var marineMammalsResult = _mmProtection.GetMethod(sr);

						if (marineMammalsResult != ProcessingType.NotEnabled)
						{
							var userCanceled = false;

							// When displaying, the dialog is filled from the persisted options,
							// with the SlmConstants values as defaults. The dialog is shown once
							// for each enabled record.
							if (displayFile)
							{
								var mmdvm = new MarineMammalsDialogViewModel();
								var _persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
								mmdvm.EventTriggerLevel = _persistenceManager.Get<int>("Options", "MarineMammalsEventTriggerLevel", SlmConstants.MarineMammalsEventTriggerLevel);
								mmdvm.PrePeakTime = _persistenceManager.Get<int>("Options", "MarineMammalsPrePeakTime", SlmConstants.MarineMammalsPrePeakTime);
								mmdvm.PostPeakTime = _persistenceManager.Get<int>("Options", "MarineMammalsPostPeakTime", SlmConstants.MarineMammalsPostPeakTime);

								// This method normally runs on the pool thread, so the dialog is
								// marshalled with Invoke. Invoke blocks until the dialog closes,
								// so Result is ready on the next line.
								if (!Dispatcher.CheckAccess())
								{
									Dispatcher.Invoke(() => ShowDialog(mmdvm));
								}
								else
								{
									ShowDialog(mmdvm);
								}

								// Accepting saves the three values. Any other result skips
								// processing for this record only.
								if (mmdvm.Result == true)
								{
									_persistenceManager.Set("Options", "MarineMammalsEventTriggerLevel", mmdvm.EventTriggerLevel);
									_persistenceManager.Set("Options", "MarineMammalsPrePeakTime", mmdvm.PrePeakTime);
									_persistenceManager.Set("Options", "MarineMammalsPostPeakTime", mmdvm.PostPeakTime);
								}
								else
								{
									userCanceled = true;
								}
							}

							if (!userCanceled)
							{
								_mmProtection.ProcessMarineMammalsSoundRecords(sr, marineMammalsResult);
							}
						}
					}
				}

				// result becomes true only from this call. The flag passed to it combines the XLSX
				// and CSV requests, because the CSV export below builds on the same output.
				result = translatorModel.CreateTempXlsxFile(fileToTranslate, fileType, dataRecords, out xlsxFiles, displayFile, exportToXlsx || exportToCsv, destinationPathAndFile, cmdLineMode);
			}
			catch (InsufficientMemoryException ime)
			{
				ime.ToFullExceptionString();
				MsgBox.Show(LDResources.GIDS_TRANSLATION_OUTOFMEMORY, LDResources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			catch (Exception ex)
			{
				var cr = Environment.NewLine;
				MsgBox.Show($"{LDResources.GIDS_errorWhileExporting}{cr}{ex.Message}{cr}{ex.StackTrace}", LDResources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
		else
		{
			xlsxFiles = null;
		}
		// The JSON file goes next to the destination, with ".xlsx" replaced by ".json" (run1.xlsx
		// becomes run1.json). Nothing is written when there are no records.
		if (exportToJson)
		{
			if (dataRecords != null && dataRecords.Count > 0)
			{
				var fileDirP = Path.GetDirectoryName(destinationPathAndFile);
				var fileNameP = Path.GetFileName(destinationPathAndFile).Replace(".xlsx", ".json");

				if (dataRecords != null)
				{
					CreateXmlOrJsonFile(fileDirP, fileNameP, OutFileType.json, dataRecords);
				}
				else
				{
					var translator = new TranslateManager();
					var translateType = TranslatorBase.GetTranslateFileType(fileToTranslate);
					var translateResponse = translator.TranslateBinaryData(translateType, fileToTranslate, false);

					CreateXmlOrJsonFile(fileDirP, fileNameP, OutFileType.json, translateResponse.Item2);
				}
			}
		}

		if (exportToCsv)
		{
			if (dataRecords != null && dataRecords.Count > 0)
			{
				// In interactive mode the stored CsvExportMultipleFolders option replaces the
				// parameter; command-line runs keep the caller's value.
				if (!_cmdLine.CommandLineMode)
				{
					multipleFolders = App.Options.Get("Options", "CsvExportMultipleFolders", false);
				}

				MainWindowViewModel.ExportToCSV(destinationPathAndFile, true, multipleFolders);
			}
		}

		// The type of the first record decides how audio is exported.
		if (exportSoundRecords && dataRecords != null && dataRecords.Count > 0 && dataRecords[0] != null)
		{
			if (dataRecords[0] is SlmRecord)
			{
				var directory = Path.GetDirectoryName(destinationPathAndFile);
				var recFile = Path.GetFileName(destinationPathAndFile);
				// The first two characters become the monitor id only when the first underscore is
				// at index 2: "A1_run.xlsx" gives "A1", and "run_1.xlsx" gives an empty id.
				var monitorId = recFile.IndexOf("_") == 2 ? recFile[..2] : string.Empty;

				foreach (var r in dataRecords)
				{
					if (r is SlmRecord sr1)
					{
						BaseViewModel.ExportAllAudio(sr1, directory, "all", _cmdLine, monitorId, "");
					}
				}
			}
			else if (dataRecords[0] is SpartanRecord)
			{
				if (dataRecords[0] is SpartanRecord sr2)
				{
					// The .xlsx suffix becomes a folder path, so C:\data\run1.xlsx becomes
					// C:\data\run1_SR\. The player is built from the first record only.
					destinationPathAndFile = destinationPathAndFile.Replace(".xlsx", "_SR\\");

					var _ldPlayer = new LDAudioPlayer(sr2);

					if (_ldPlayer is not null && !_ldPlayer.SaveAllSoundRecords(destinationPathAndFile))
						MsgBox.Show("Failed to save Spartan Audio files", "Failed to Save", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}
		}

		// The logged result reflects only the XLSX step; the JSON, CSV and audio outputs do not
		// affect it.
		string resultString = result ? "Success" : "Failed";

		_logCommandLine.Write(LogLevel.Info, "...CreateTempXlsxFile finished: Result = " + resultString, LogOutputType.LogFile);

		// The returned path may differ from the input: it can be the default .xlsx name or the
		// Spartan audio folder.
		return destinationPathAndFile;
	}
	#endregion

	#region Use from file menu clicks
	/// <summary>
	/// Opens a data file.
	/// </summary>
	private void OpenDataFile_Click(object sender, RoutedEventArgs e)
	{
		// Unknown means no file name or default extension is preset in the dialog.
		OpenFile(lastFilesPath, LDResources.GIDS_STANDARD_FILE_FILTER, ExportFileType.Unknown);
	}

	private void OpenXlsxFile_Click(object sender, RoutedEventArgs e)
	{
		OpenFile(lastFilesPath, $"XLSX {LDResources.GIDS_FILES} (*.xlsx)|*.xlsx|Spartan {LDResources.GIDS_FILES} (*.LD7)|*.LD7|LDbin {LDResources.GIDS_FILES} (*.ldbin)|*.ldbin|HVM200|*.hvm2|HVM100|*.hvm1|{LDResources.GIDS_allFiles} (*.ldbin, *.xlsx, *.hvm?, *.LD7)|*.ldbin;*.xlsx;*.hvm?;*.LD7", ExportFileType.xlsx);
	}

	/// <summary>
	/// Handles ImportSlmdl click.
	/// </summary>
	private void ImportSlmdl_Click(object sender, RoutedEventArgs e)
	{
		OpenFile(lastFilesPath, $"Legacy G3 {LDResources.GIDS_FILES} (*.slmdl)|*.slmdl|LDbin {LDResources.GIDS_FILES} (*.ldbin)|*.ldbin|Spartan {LDResources.GIDS_FILES} (*.LD7)|*.LD7|HVM200|*.hvm2|{LDResources.GIDS_allFiles} (*.ldbin, *.hvm2, *.LD7)|*.ldbin;*.hvm2;*.LD7", ExportFileType.slmdl);
	}

	/// <summary>
	/// Handles ImportLD7 click.
	/// </summary>
	private void ImportLD7_Click(object sender, RoutedEventArgs e)
	{
		// Folder picks are opened one by one. An exception from the dialog is swallowed, and
		// foldersToOpen then stays null, so nothing is opened.
		List<string> foldersToOpen = null;
		try
		{
			var dialog = new OpenFolderDialog()
			{
				Multiselect = true,
				AddToRecent = true,
				InitialDirectory = App.Options.GetPath("Options", "ImportArchiveDir", null)
			};

			var answer = dialog.ShowDialogSafe();
			if (answer == true)
			{
				foldersToOpen = dialog.FolderNames.ToList();
				// GetDirectoryName of a folder gives its parent, so picking D:\arch\day1 stores
				// D:\arch for next time.
				App.Options.Set("Options", "ImportArchiveDir", Path.GetDirectoryName(foldersToOpen[0]));
			}
		}
		catch (Exception ex)
		{
			ex.ToFullExceptionString();
		}
		if (foldersToOpen?.Count > 0)
		{
			foreach (var file in foldersToOpen)
			{
				if (!string.IsNullOrEmpty(file))
				{
					OpenFile(file).SafeFireAndForget();
				}
			}
		}
	}

	/// <summary>
	/// Opens the file(s) prompting the user for which file(s) to open.
	/// </summary>
	/// <param name="path">The initial path.</param>
	/// <param name="filter"></param>
	/// <param name="fileType">The type of file to open</param>
	private void OpenFile(string path, string filter, ExportFileType fileType = ExportFileType.Unknown)
	{
		// A missing initial directory is created so the dialog can start there; an empty path is
		// left as it is.
		if (!Directory.Exists(path) && !string.IsNullOrEmpty(path))
		{
			Directory.CreateDirectory(path);
		}

		// _openingFile stays true while the dialog is open and until the selected files have been
		// handed off.
		_openingFile = true;
		var ofd = new OpenFileDialog();

		if (fileType != ExportFileType.Unknown)
		{
			// The preset name comes from the enum name, with hvm2 and hvm1 collapsed to "*.hvm".
			// DefaultExt drops the "*." part, so "*.xlsx" gives "xlsx".
			ofd.FileName = "*." + fileType;
			ofd.FileName = ofd.FileName.Replace("hvm2", "hvm");
			ofd.FileName = ofd.FileName.Replace("hvm1", "hvm");
			ofd.DefaultExt = ofd.FileName.Replace("*.", "");
		}

		ofd.AddExtension = true;
		ofd.Filter = filter;
		ofd.InitialDirectory = path;
		ofd.Multiselect = true;

		var result = ofd.ShowDialogSafe();
		// FileNames is read before the result is checked, but it is used only when the user
		// pressed OK.
		var files = ofd.FileNames;
		if (result == true)
		{
			foreach (var file in files)
			{
				OpenFile(file).SafeFireAndForget();
			}
		}
		// The flag is cleared once the opens have started, not when they finish.
		_openingFile = false;
	}
	#endregion

	#endregion

	#region Communication with viewmodel to startup and stop proc gears

	/// <summary>
	/// On the UI thread it takes the next id under the lock, adds it to the active set and shows
	/// the message, using GIDS_PROCESSING_FILES when no text is given. From any other thread it
	/// queues the same call on the dispatcher.
	/// </summary>
	public static async Task<int> ShowProcGears(string text = null)
	{
		int id = 0;

		if (StaticMainWindow.Dispatcher.CheckAccess())
		{
			if (text is null)
			{
				text = LDResources.GIDS_PROCESSING_FILES;
			}

			lock (s_procGearIds)
			{
				id = s_nextProcGearId++;
				// The counter goes back to 0 when it reaches int.MaxValue, so ids run from 0 to
				// int.MaxValue - 1.
				if (s_nextProcGearId == int.MaxValue)
				{
					s_nextProcGearId = 0;
				}
			}

			s_procGearIds.Add(id);
			MainWindowVM.ProcessingMessage = text;
		}
		else
		{
			await StaticMainWindow.Dispatcher.BeginInvoke(new Action(async () =>
			{
				id = await MainWindow.ShowProcGears(text);
				return;
			})).Task.ConfigureAwait(false);
		}

		return id;
	}

	public static void HideProcGears(int id)
	{
		// The message is cleared only when no ids remain. For example, with ids 3 and 4 active,
		// hiding 3 keeps the message and hiding 4 clears it. Calls from other threads are queued
		// with BeginInvoke, and the caller does not wait for them.
		if (StaticMainWindow.Dispatcher.CheckAccess())
		{
			s_procGearIds.Remove(id);
			if (s_procGearIds.Count == 0)
			{
				MainWindowVM.ProcessingMessage = null;
			}
		}
		else
		{
			StaticMainWindow.Dispatcher.BeginInvoke(() =>
			{
				HideProcGears(id);
				return;
			});
		}
	}

	#endregion
}
