/*
 * Backs the dialog for importing a legacy AUDit database. The user picks the .mdb file and, unless
 * the default is kept, an AudCal data folder, and ImportCommand becomes available once the
 * required paths are non-blank. Import closes the dialog and runs the command-line import on a
 * worker task. It then reports the outcome in a message box on the UI thread and broadcasts
 * AuditImportComplete when the import returns zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace BrireTo.SelmeVex.G4.ViewModels
{
	[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
	public class ImportAuditDbDlgViewModel(CommandLineApp commandLineApp, IDispatcherHelper dispatcherHelper) : ObservableObject
	{
		#region Private Fields

		private bool _canImport;
		private string _defaultAudCalFolder = string.Empty;
		private string _auditFilePath = string.Empty;
		private string _audcalFolderPath = string.Empty;
		private bool _useDefault = true;

		#endregion Private Fields

		#region Public Properties

		public string AuditFilePath
		{
			get => _auditFilePath;
			set
			{
				// Every real change to either path recomputes CanImport, and CanImport in turn
				// refreshes ImportCommand's enabled state.
				if (SetProperty(ref _auditFilePath, value))
				{
					UpdateCanImport();
				}
			}
		}

		public string AudCalFolderPath
		{
			get => _audcalFolderPath;
			set
			{
				if (SetProperty(ref _audcalFolderPath, value))
				{
					UpdateCanImport();
				}
			}
		}

		public bool UseDefault
		{
			get => _useDefault;
			set
			{
				// UseDefault is stored before AudCalFolderPath is assigned because the folder
				// setter calls UpdateCanImport, which reads UseDefault to decide whether a folder
				// is required.
				_ = SetProperty(ref _useDefault, value);
				AudCalFolderPath = value ? string.Empty : _defaultAudCalFolder;
			}
		}

		public bool CanImport { get => _canImport; set { if (SetProperty(ref _canImport, value)) ImportCommand.NotifyCanExecuteChanged(); } }

		public Action CloseAction { get; set; }

        private RelayCommand _auditBrowseCommand;
        public RelayCommand AUDitBrowseCommand => _auditBrowseCommand ??= new RelayCommand(OnAUDitBrowse);
		
		private RelayCommand _audCalBrowseCommand;
		public RelayCommand AudCalBrowseCommand => _audCalBrowseCommand ??= new RelayCommand(OnAudCalBrowse);

        private RelayCommand _cancelCommand;
		public RelayCommand CancelCommand => _cancelCommand ??= new RelayCommand(OnCancel, () => true);

        private RelayCommand _importCommand;
		public RelayCommand ImportCommand => _importCommand ??= new RelayCommand(OnImport, () => CanImport);

        #endregion Public Properties

        #region Private Methods

        private void UpdateCanImport()
		{
			// With the default kept, only the audit file path must be non-blank; otherwise both
			// must be, so a file path paired with a whitespace-only folder path leaves the command
			// disabled.
			CanImport = UseDefault ?
				!string.IsNullOrWhiteSpace(_auditFilePath) :
				!string.IsNullOrWhiteSpace(_auditFilePath) && !string.IsNullOrWhiteSpace(_audcalFolderPath);
		}

		private void OnAUDitBrowse()
		{
			OpenFileDialog ofd = new()
			{
				FileName = "AUDit.mdb",
				DefaultExt = ".mdb",
				Filter = "Legacy AUDit Database File (.mdb)|*.mdb",
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
			};

			if (ofd.ShowDialogSafe() == true)
			{
				AuditFilePath = ofd.FileName;
			}
		}

		private void OnAudCalBrowse()
		{
			// Name validation and the existence check are off so the placeholder name can be
			// accepted as it is, letting this file dialog serve as a folder picker; the returned
			// FileName is stored unchanged.
			OpenFileDialog ofd = new()
			{
				FileName = "AudCal data file folder",
				ValidateNames = false,
				CheckFileExists = false,
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
			};

			if (ofd.ShowDialogSafe() == true)
			{
				AudCalFolderPath = ofd.FileName;
			}
		}

		private void OnCancel()
		{
			CloseAction?.Invoke();
		}

		private void OnImport()
		{
			// The dialog closes before the import starts, so the result is reported in a separate
			// message box rather than in the dialog.
			CloseAction?.Invoke();

			try
			{
				_ = Task.Run(() => commandLineApp.LaunchImportAuditDB(AuditFilePath)).ContinueWith((t) =>
				{
					var msg = "AUDit database import complete.";
					// A non-zero value from LaunchImportAuditDB counts as failure, and only a zero
					// result sends the AuditImportComplete message.
					if (t.Result != 0)
					{
						msg = "There was a problem importing the AUDit database.";

					}
					else
					{
						WeakReferenceMessenger.Default.Send(new MessagePayload("AuditImportComplete", ""));
					}

					// The message box is routed through the dispatcher helper because the
					// continuation may run off the UI thread.
					dispatcherHelper.CheckInvokeOnUi(() =>
					{
						_ = MsgBox.Show(msg, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INFO);
					});
				});
			}
			catch (AggregateException ae)
			{
				throw new Exception("Caught an AggregateException", ae);
			}
		}

		#endregion Private Methods
	}
}
