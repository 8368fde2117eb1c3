/*
 * Closes main-window tabs and imports data folders, and also picks save or export file names and
 * opens the options dialog. A tab close goes from the tab control's closing event into CloseTab,
 * which may ask the user to confirm. CloseTab then sends the view model to the meter, utility or
 * spreadsheet close path, chosen by its type; its return value tells the event whether to cancel
 * the close. Importing takes the folders the user picks and runs them one at a time through an
 * ImportViewModel on a reserved port. Each successful result is then translated on the UI thread
 * with the export options saved in persistence.
 */
using Syncfusion.Windows.Tools.Controls;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.ViewModels.Dialogs;
using BrireTo.SelmeVex.G4.Views.Dialogs;
using BrireTo.SelmeVex.G4.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TaskExt = BrireTo.SDK.LorvaDex.Extension.TaskExtensions;
using StringResources = BrireTo.SDK.MimeMex.Properties.Resources;
using Window = System.Windows.Window;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using NewNameDlg = BrireTo.SelmeVex.VelmeRa.Dialogs.NewNameDlg;

namespace BrireTo.SelmeVex.G4;
public partial class MainWindow : Window
{
	/// <summary>
	/// Returns the path unchanged when it names a file, and first creates its directory. A path
	/// with no file-name part, such as "C:\data\", instead gets a generated .xlsx name under
	/// Xlsx\nickname.
	/// </summary>
	private string VerifyFileName(string path, string nickname, string model, string serNum, string meterFileName, long startTime)
	{
		string result = path;
		if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(path)))
		{
			result = CreateDownloadPath.GenerateDownloadFileName(Path.Combine("Xlsx", nickname), model, serNum, meterFileName, ".xlsx", startTime);
		}
		else
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
		}
		return result;
	}

	/// <summary>
	/// Returns the chosen file name, or an empty string when the dialog is cancelled or fails to
	/// show.
	/// </summary>
	private string SelectExportFile(string path, string file, SaveType type, MeterType meterType)
	{
		string fileName = string.Empty;
		SaveFileDialog saveFileDialog = new SaveFileDialog()
		{
			FileName = Path.GetFileNameWithoutExtension(file),
			AddExtension = true,
			Title = StringResources.GIDS_SAVE_YOUR_DATA_FILE,
			InitialDirectory = (string.IsNullOrEmpty(path) ? App.DefFilesPath : path)
		};
		if (type == SaveType.Save)
		{
			// The directory swap is a plain case-sensitive substring replace, so "C:\Files\Xlsx\A"
			// becomes "C:\Files\hvm\A". A path without "Xlsx" is left as it is.
			if (meterType == (MeterType)5)
			{
				saveFileDialog.Filter = "HVM Data File|*.hvm2";
				saveFileDialog.DefaultExt = ".hvm2";
				saveFileDialog.InitialDirectory = saveFileDialog.InitialDirectory.Replace("Xlsx", "hvm");
			}
			else if (meterType == (MeterType)3 || meterType == (MeterType)6)
			{
				saveFileDialog.Filter = "LDBIN File|*.ldbin";
				saveFileDialog.DefaultExt = ".ldbin";
				saveFileDialog.InitialDirectory = saveFileDialog.InitialDirectory.Replace("Xlsx", "Ldbin");
			}
		}
		else
		{
			saveFileDialog.Filter = "Exported Spreadsheet Data Files|*.xlsx";
			saveFileDialog.DefaultExt = ".xlsx";
		}
		if (saveFileDialog.ShowDialogSafe().GetValueOrDefault())
		{
			fileName = saveFileDialog.FileName;
		}
		return fileName;
	}

	private void Options_Click(object sender, RoutedEventArgs e)
	{
		OpenOptionsDlg();
	}

	/// <summary>
	/// Builds the options view model from services resolved through the Ioc container and shows it
	/// as a modal dialog owned by this window.
	/// </summary>
	private void OpenOptionsDlg()
	{
		IPersistenceManager service = Ioc.Default.GetService<IPersistenceManager>();
		AutoUpdateManager service2 = Ioc.Default.GetService<AutoUpdateManager>();
		KnownMeterReader service3 = Ioc.Default.GetService<KnownMeterReader>();
		IServiceControlUtility service4 = Ioc.Default.GetService<IServiceControlUtility>();
		G4OptionsDialogViewModel modelView = new G4OptionsDialogViewModel(service, service2, service3, service4, MainWindowVM);
		new G4OptionsDialog(_cmdLine)
		{
			DataContext = modelView,
			Owner = this
		}.ShowDialogSafe();
	}

	private void Tabcontrol_TabClosing(object sender, CancelingRoutedEventArgs e)
	{
		// Tabs whose content is not ILegacyCompliant close with no extra handling.
		ILegacyCompliant viewModel = (e.OriginalSource as TabItemExt).Content as ILegacyCompliant;
		if (viewModel != null && CloseTab(viewModel))
		{
			e.Cancel = true;
		}
	}

	/// <summary>
	/// Returns true when the tab must stay open: the user answered No, or the spreadsheet save step
	/// asked to keep it. Otherwise returns false, including for unknown tab types and after logged
	/// exceptions. quietly skips the disconnect question, and lostConn adds a lost-connection
	/// notice.
	/// </summary>
	private bool CloseTab(ILegacyCompliant viewModel, bool quietly = false, bool lostConn = false)
	{
		string headerStr = viewModel?.Header;
		bool result = false;
		bool meterTabClosed = false;
		try
		{
			if (viewModel != null)
			{
				// Defaults to Yes, so a quiet close, or one that skips the question, goes ahead.
				MessageBoxResult messageBoxResult = MessageBoxResult.Yes;
				if (!quietly)
				{
					BaseViewModel baseViewModel = null;
					if (viewModel is XlsxFileViewModel xlsxFileViewModel)
					{
						baseViewModel = xlsxFileViewModel;
					}
					else if (viewModel is FftFileViewModel fftFileViewModel)
					{
						baseViewModel = fftFileViewModel;
					}
					if (baseViewModel != null)
					{
						// Creates the DrasaVex object before asking, if the view model has none,
						// from container services and the view model's three record objects.
						if (baseViewModel.DrasaVex == null)
						{
							IDataStoreProvider service = Ioc.Default.GetService<IDataStoreProvider>();
							MarineMammalsProtection service2 = Ioc.Default.GetService<MarineMammalsProtection>();
							INotes service3 = Ioc.Default.GetService<INotes>();
							IPersistenceManager service4 = Ioc.Default.GetService<IPersistenceManager>();
							baseViewModel.DrasaVex = new DrasaVex.DrasaVex(service, service2, service3, _logProvider, service4, baseViewModel.SlmRec, baseViewModel.HvmRec, baseViewModel.SpartanRec);
						}
						Core.TabType tabType = baseViewModel.TabType;
						// Tab types 6 and 7 are closed without the disconnect question.
						if (tabType != (Core.TabType)6 && tabType != (Core.TabType)7)
						{
							_dispatcherHelper.CheckBeginInvokeOnUi(delegate
							{
								// The answer is written back through the closure into
								// messageBoxResult, which the check below reads.
								messageBoxResult = MsgBox.Show(Lang.Get("GIDS_DISCONNECT_FROM", headerStr), Lang.Get("GIDS_DISCONNECT") + "?", MessageBoxButton.YesNo, MessageBoxImage.Question);
							});
						}
					}
				}
				if (lostConn)
				{
					_dispatcherHelper.CheckBeginInvokeOnUi(delegate
					{
						// The flag stops a second lost-connection notice from opening while one is
						// already on screen. The OK from that notice lets the close go ahead.
						if (!_showingLostConnection)
						{
							_showingLostConnection = true;
							messageBoxResult = MsgBox.Show(string.Format(StringResources.GIDS_LOST_CONNECTION, viewModel.Header), StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None);
							_showingLostConnection = false;
						}
					});
				}
				// Yes comes from the disconnect question and OK from the lost-connection notice.
				// Any other answer keeps the tab by returning true.
				if (MessageBoxResult.Yes == messageBoxResult || MessageBoxResult.OK == messageBoxResult)
				{
					BaseViewModel baseViewModel2 = null;
					try
					{
						if (viewModel is MeterViewModel || viewModel is TabViewModelBase)
						{
							MainWindowVM.CloseMeterTab(headerStr, viewModel);
							// Set only after CloseMeterTab returns without throwing, so the
							// highlight message below goes out only for a meter tab that really
							// closed.
							meterTabClosed = true;
						}
						else if (viewModel is ConfigManagerViewModel || viewModel is CalHistoryViewModel || viewModel is AudCalViewModel)
						{
							// The config manager view model is removed but not disposed; the other
							// utility view models are disposed.
							bool dispose = !(viewModel is ConfigManagerViewModel);
							baseViewModel2 = (BaseViewModel)viewModel;
							CloseUtilityTab(baseViewModel2, dispose);
						}
						else if (viewModel is XlsxFileViewModel || viewModel is FftFileViewModel)
						{
							baseViewModel2 = (BaseViewModel)viewModel;
							// The spreadsheet path alone sets result, so a save prompt that asks
							// to keep the tab cancels the close.
							result = CloseSpreadsheetTab(baseViewModel2);
						}
						else
						{
							string msg = Lang.Get("GIDS_CLOSING_UNIDENTIFIED_TAB", headerStr);
							_logGeneral.Write(LogLevel.Error, msg);
						}
					}
					catch (Exception ex)
					{
						string details = ex.ToFullExceptionString();
						string value = "Exception in CloseTab(), MainWindow.xaml.cs (near line 15345). Exception: " + details;
						_logGeneral.Write(LogLevel.Error, value);
					}
				}
				else
				{
					result = true;
				}
			}
		}
		catch (Exception ex2)
		{
			string details2 = ex2.ToFullExceptionString();
			string msg2 = "CloseTab() function exceptioned! Exception: " + details2;
			_logGeneral.Write(LogLevel.Error, msg2);
		}
		if (meterTabClosed)
		{
			// Sent after the try blocks, with the header read at the start, so the device panel
			// marks that meter as Connected again.
			WeakReferenceMessenger.Default.Send(new MessagePayload("HighlightMeterInDevicePanel", (headerStr, MeterVisibleState.Connected)));
		}
		return result;
	}

	/// <summary>
	/// Removes the view model from the tab collection and undoes the side effects of its kind. An
	/// AudCal tab re-enables its menu item, and a config manager tab sends a ResetMultiSelectColumn
	/// message with EventType 3. Disposes the view model last, when dispose is true.
	/// </summary>
	public void CloseUtilityTab(BaseViewModel bvm, bool dispose = true)
	{
		if (bvm != null)
		{
			MainWindowVM?.MeterCollection?.Remove(bvm);
			if (bvm is AudCalViewModel)
			{
				MenuOpenAudCal.IsEnabled = true;
			}
			if (bvm is ConfigManagerViewModel)
			{
				JObject message = new JObject { { "EventType", 3 } };
				WeakReferenceMessenger.Default.Send(new MessagePayload("ResetMultiSelectColumn", message));
			}
			if (dispose)
			{
				bvm.Dispose();
			}
		}
	}

	/// <summary>
	/// Returns true when the spreadsheet must stay open. It is removed and disposed only when the
	/// save step returns false.
	/// </summary>
	public bool CloseSpreadsheetTab(BaseViewModel spreadsheet)
	{
		bool flag = false;
		if (spreadsheet != null)
		{
			// Selects the tab before the save step runs.
			MainWindowTabs.SelectedItem = spreadsheet;
			flag = SaveSpreadsheetBeforeClosing(spreadsheet);
			if (!flag)
			{
				MainWindowVM.MeterCollection.Remove(spreadsheet);
				spreadsheet.Dispose();
			}
		}
		return flag;
	}

	private void ImportData_Click(object sender, RoutedEventArgs e)
	{
		List<string> list = null;
		try
		{
			// Several folders can be chosen, and the dialog starts in the directory stored from
			// the last import.
			Microsoft.Win32.OpenFolderDialog openFolderDialog = new Microsoft.Win32.OpenFolderDialog
			{
				Multiselect = true,
				AddToRecent = true,
				InitialDirectory = App.Options.GetPath("Options", "ImportArchiveDir", null)
			};
			if (openFolderDialog.ShowDialogSafe(this).GetValueOrDefault())
			{
				list = openFolderDialog.FolderNames.ToList();
				// Stores the parent directory of the first chosen folder as the starting place for
				// the next import.
				App.Options.Set("Options", "ImportArchiveDir", Path.GetDirectoryName(list[0]));
			}
		}
		catch (Exception ex)
		{
			ex.ToFullExceptionString();
		}
		if (list?.Count > 0)
		{
			// Runs without being awaited, so the click handler returns at once while the import
			// goes on.
			ProcessDataImport(list).SafeFireAndForget();
		}
	}

	/// <summary>
	/// Shows the busy indicator, imports the folders one after another, and hides the indicator in
	/// finally even if an import throws.
	/// </summary>
	private async Task ProcessDataImport(List<string> folders)
	{
		int procTaskId = await ShowProcGears();
		try
		{
			foreach (string folder in folders)
			{
				string folderPath = folder;
				string parentDir = Path.GetDirectoryName(folder) ?? string.Empty;
				string archiveName = Path.GetFileName(folder) ?? string.Empty;
				// A folder name at or over MaxUserFileLength must be renamed on disk before
				// import. If the user declines, cancels the name dialog or the move fails, error
				// stays true and the folder is skipped.
				if (archiveName.Length >= SlmConstants.MaxUserFileLength)
				{
					bool error = true;
					if (MessageBoxResult.Yes == MsgBox.Show(string.Format(StringResources.GIDS_FILE_NAME_TOO_LONG, archiveName), string.Empty, MessageBoxButton.YesNo))
					{
						// The new-name dialog accepts only a non-blank name no longer than
						// MaxFileLength.
						if (NewNameDlg.ShowDialog(archiveName, this, SlmConstants.MaxFileLength, out var newName, (string t) => !string.IsNullOrWhiteSpace(t) && t.Length <= SlmConstants.MaxFileLength))
						{
							newName = Path.Combine(parentDir, newName);
							try
							{
								Directory.Move(folder, newName);
								error = false;
							}
							catch (Exception ex)
							{
								MsgBox.Show(string.Format(StringResources.GIDS_FAILED_TO_RENAME, ex.Message));
								error = true;
							}
							if (!error)
							{
								// Later steps use the renamed folder, so archiveName and
								// folderPath are rebuilt from the new name.
								archiveName = Path.GetFileName(newName);
								folderPath = Path.Combine(parentDir, archiveName);
							}
						}
					}
					if (error)
					{
						continue;
					}
				}
				// Each import reserves its own port, which is handed back after CloseDown at the
				// end of the iteration.
				ushort port = App.GetNextAvailablePort();
				string downloadDir = parentDir;
				IStartProcess service = Ioc.Default.GetService<IStartProcess>();
				CommandLineApp service2 = Ioc.Default.GetService<CommandLineApp>();
				IPersistenceManager service3 = Ioc.Default.GetService<IPersistenceManager>();
				KnownMeterReader service4 = Ioc.Default.GetService<KnownMeterReader>();
				using ImportViewModel viewModel = new ImportViewModel(downloadDir, _logProvider, service, service3, MainWindowVM.DevicePanelVM, service2, service4);
				// The import writes into the folder's parent directory and returns whether it
				// worked and the file name it produced.
				var (success, fileName) = await viewModel.ImportFile(folderPath, port);
				// The result is handled on the UI thread without waiting. The import view model is
				// closed, and disposed by its using declaration, once the iteration ends.
				TaskExt.SafeFireAndForget(_dispatcherHelper.CheckBeginInvokeOnUi(delegate
				{
					if (success)
					{
						// Shows a wait cursor while a new MeterViewModel translates the imported
						// file. The file is overwritten, GPS is kept, and the xlsx, JSON, CSV and
						// sound-record exports follow the saved options, each defaulting to off.
						Mouse.OverrideCursor = Cursors.Wait;
						MeterViewModel meterViewModel = new MeterViewModel(Ioc.Default.GetService<ICommonUtilities>());
						IPersistenceManager service5 = Ioc.Default.GetService<IPersistenceManager>();
						bool exportXlsx = service5.Get("Options", "ExportFilesToXlsx", defVal: false);
						bool exportJson = service5.Get("Options", "ExportFilesToJson", defVal: false);
						bool exportCsv = service5.Get("Options", "ExportFilesToCsv", defVal: false);
						bool forceSoundFiles = service5.Get("Options", "ExportSoundRecords", defVal: false);
						meterViewModel.OnTranslateAndProcessFile(fileName, exportXlsx, forceSoundFiles, overwrite: true, skipGps: false, exportJson, exportCsv);
						Mouse.OverrideCursor = null;
					}
					else
					{
						MsgBox.Show(string.Format(StringResources.GIDS_IMPORT_FILE_FAILED, archiveName), StringResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
					}
					// Removes the import view model from the tab collection whether or not the
					// import worked.
					MainWindowVM.MeterCollection.Remove(viewModel);
				}), false);
				viewModel.CloseDown(createBackup: false);
				App.MarkPortAsAvailable(port);
			}
		}
		finally
		{
			HideProcGears(procTaskId);
		}
	}
}
