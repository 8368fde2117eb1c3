using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
	/// <summary>
	/// View model for the dialog that pushes a saved settings file to the meters checked in
	/// PushList, reporting status text and progress-bar visibility while the push runs.
	/// </summary>
	public class PushSettingsDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
	{
		private static readonly String cr = Environment.NewLine;

		#region private fields

		List<ISpartanMeterViewModel<ISpartanMeterModel>> _pushList;
		String _selectedFileName = String.Empty;
		String _selectedPathFileName;
		Boolean _pushButtonEnabled;
		Boolean _fileSelected;
		Boolean _meterSelected;
		Boolean _isStatusVisible;
		String _statusMessage;
		Boolean _progressBarIsVisible;

		#endregion

		#region Private Properties

		private MeterType Model { get; set; }

		private PushSpartanSettings Pusher { get; set; }

		private String _settingsPushExcludeMessage = $"{Resources.GIDS_settingsNotPushed}{cr} • {Resources.GIDS_DeviceName}{cr} • {Resources.GIDS_DeviceDescription}{cr} • {Resources.GIDS_passcode}{cr} • {Resources.GIDS_micModel}{cr} • {Resources.GIDS_micSerialNumber}{cr} • {Resources.GIDS_micNoiseLevel}{cr} • {Resources.GIDS_preampSerialNumber}{cr} • {Resources.GIDS_installedOptions}{cr} • {Resources.GIDS_systemSensitivity}{cr} • {Resources.GIDS_nominalSensitivity}";

		/// <summary>
		/// The File Interactions
		/// </summary>
		private JsonSettingsFileIO _settingsFileInteractions;

		#endregion

		#region Public Properties

		/// <summary>
		/// Whether the cancel/close button currently acts as close
		/// </summary>
		public Boolean cancelCloseButtonIsClose { get; set; } = true;
		String _cancelCloseButtonText = Resources.GIDS_close;

		#endregion

		#region Public Commands

		RelayCommand<String> _selectFileCommand;

		/// <summary>
		/// Select a file to push
		/// </summary>
		public RelayCommand<String> SelectFileCommand => _selectFileCommand ??= new RelayCommand<String>(hdrText => SelectFile());

		RelayCommand _pushToMetersCommand;

		/// <summary>
		/// Push to meter
		/// </summary>
		public RelayCommand PushToMetersCommand => _pushToMetersCommand ??= new RelayCommand(PushToMeters);

		RelayCommand _checkAllCommand;

		/// <summary>
		/// Check all meters to be pushed
		/// </summary>
		public RelayCommand CheckAllCommand => _checkAllCommand ??= new RelayCommand(CheckAllMeters);

		RelayCommand _clearAllCommand;

		/// <summary>
		/// Clear all meters of being pushed
		/// </summary>
		public RelayCommand ClearAllCommand => _clearAllCommand ??= new RelayCommand(ClearAllMeters);

		#endregion

		#region public properties

		public List<ISpartanMeterViewModel<ISpartanMeterModel>> PushList
		{
			get => _pushList;
			set
			{
				this.RaiseAndSetIfChanged(ref _pushList, value);
			}
		}

		public String SelectedPathFileName
		{
			get
			{
				return _selectedPathFileName;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _selectedPathFileName, value);
				// Keeps the short display name in step with the full path; a null path gives a
				// null file name.
				SelectedFileName = Path.GetFileName(value);
			}
		}

		public String SelectedFileName
		{
			get
			{
				return _selectedFileName;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _selectedFileName, value);
			}
		}

		public Boolean PushButtonEnabled
		{
			// Computed from the two flags rather than the backing field, so the value is correct
			// even before any setter runs; the setter only raises the change notification.
			get => MeterSelected && FileSelected;
			set
			{
				this.RaiseAndSetIfChanged(ref _pushButtonEnabled, value);
			}
		}

		public Boolean FileSelected
		{
			get
			{
				return _fileSelected;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _fileSelected, value);
				// Reassigning recomputes the value and notifies the view so the push button
				// re-evaluates whenever either flag changes.
				PushButtonEnabled = MeterSelected && FileSelected;
			}
		}

		public Boolean MeterSelected
		{
			get
			{
				return _meterSelected;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _meterSelected, value);
				PushButtonEnabled = MeterSelected && FileSelected;
			}
		}

		public Boolean IsStatusVisible
		{
			get => _isStatusVisible;
			set
			{
				this.RaiseAndSetIfChanged(ref _isStatusVisible, value);
			}
		}

		public String StatusMessage
		{
			get => _statusMessage;
			set
			{
				this.RaiseAndSetIfChanged(ref _statusMessage, value);
			}
		}

		public String SettingsPushExcludeMessage
		{
			get => _settingsPushExcludeMessage; set
			{
				this.RaiseAndSetIfChanged(ref _settingsPushExcludeMessage, value);
			}
		}

		public String CancelCloseButtonText
		{
			get => _cancelCloseButtonText;
			set
			{
				this.RaiseAndSetIfChanged(ref _cancelCloseButtonText, value);
			}
		}

		public Boolean ProgressBarIsVisible
		{
			get
			{
				return _progressBarIsVisible;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _progressBarIsVisible, value);
			}
		}

		#endregion

		#region ICustomDialogViewModel Compliance

		public Boolean? Result { get; set; }
		public Boolean IsModal { get; set; }
		public Boolean CancelPush { get; set; }

		#endregion

		#region constructors
		public PushSettingsDialogViewModel()
		{
			// The parameterless constructor leaves Model at its default and PushList null, so
			// SelectFile and the push and check methods depend on the typed constructor having
			// been used.
			this.WhenActivated(d => OnActivated(d));
		}

		public PushSettingsDialogViewModel(MeterType type)
		{
			this.WhenActivated(d => OnActivated(d));

			Model = type;
			_pushList = [];
		}

		#endregion

		#region public methods

		/// <summary>
		/// Cancel any in process pushes meters
		/// </summary>
		public void CancelInProgressPushes()
		{
			if (Pusher != null)
			{
				Pusher.CancelPush = true;
			}
		}

		/// <summary>
		/// Check if any meter has been checked for push
		/// </summary>
		/// <returns>true if any meter has been checked</returns>
		public Boolean AreAnyMetersChecked()
		{
			Boolean result = false;

			foreach (ISpartanMeterViewModel<ISpartanMeterModel> meterVm in PushList)
			{
				if (meterVm.IsSelectedForSettingsPush)
				{
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Check all meters to be pushed
		/// </summary>
		public void CheckAllMeters()
		{
			// This could be a simple binding on the popup
			foreach (ISpartanMeterViewModel<ISpartanMeterModel> meterVm in PushList)
			{
				meterVm.IsSelectedForSettingsPush = true;
			}

			MeterSelected = true;
		}

		#endregion

		#region private methodss

		void OnActivated(CompositeDisposable d) { }

		/// <summary>
		/// Select settings file
		/// </summary>
		async Task SelectFile()
		{
			String initPath = String.Empty;
			String ext = String.Empty;
			String title = String.Empty;

			// A meter type that is neither family leaves the path, title and extension empty, and
			// the file helper is still built from those empty values.
			if (Model.Is730())
			{
				initPath = GetPathProgData.Setups("Spartan\\");
				title = "Spartan Setup";
				ext = "sps";
			}
			else if (Model.IsX21())
			{
				initPath = GetPathProgData.Setups("X21\\");
				title = "X21 Settings";
				ext = "sls";
			}

			// Rebuilt on every selection; PushToMeters passes this same instance to the pusher, so
			// a file must be chosen before pushing.
			_settingsFileInteractions = new(initPath, title, ext);

			OpenFileDialogViewModel ofvm = new()
			{
				InitialDirectory = initPath,
				// Hack alert!
				// The dialog adds an extra '.' to the dot extension
				// So a double extension results if more than one
				// Whats odd is there is no issue when the select file
				// dialog is used by other MVvM components
				DefaultExt = $".{ext}",
				Filter = _settingsFileInteractions.DialogFilter,
				OpenFile = true,
				Multiselect = false
			};

			await DialogService.InvokeFile(ofvm);

			// A cancelled dialog keeps the previous selection, so FileSelected stays true if a
			// file was picked earlier.
			if (ofvm.Result.HasValue && ofvm.Result.Value)
			{
				SelectedPathFileName = ofvm.FilePath;
				SelectedFileName = Path.GetFileName(SelectedPathFileName);
			}

			if (!String.IsNullOrEmpty(SelectedFileName))
			{
				FileSelected = true;
			}
		}

		/// <summary>
		/// Push the selected settings file to all checked meters
		/// </summary>
		async void PushToMeters()
		{
			// Can only push to SLMs
			if (Model.Is730() || Model.IsX21())
			{
				// The close button becomes a cancel button only for the length of the push and is
				// restored afterwards.
				CancelCloseButtonText = Resources.GIDS_CANCEL;
				cancelCloseButtonIsClose = false;

				// Get a list of meters selected
				IList<ISpartanMeterViewModel<ISpartanMeterModel>> checkedMeterVms = new List<ISpartanMeterViewModel<ISpartanMeterModel>>();

				foreach (ISpartanMeterViewModel<ISpartanMeterModel> meterVm in PushList)
				{
					if (meterVm.IsSelectedForSettingsPush)
					{
						checkedMeterVms.Add(meterVm);
					}
				}

				// With no meters checked, nothing is pushed, yet the button still reads Cancel and
				// cancelCloseButtonIsClose stays false.
				if (checkedMeterVms.Count > 0)
				{
					Pusher = new();
					Pusher.SendMessage += OnUpdateProgress;
					Pusher.SendProgress += OnUpdateProgressBar;

					IsStatusVisible = true;

					// This starts the push and publishes
					// results that are displayed
					StatusMessage = "Starting the Push...";
					// The last argument tells the pusher whether the target is the X21 family,
					// which matches the file extension chosen in SelectFile.
					await Pusher.PushSettings<ISpartanMeterViewModel<ISpartanMeterModel>, ISpartanMeterModel>(checkedMeterVms, _settingsFileInteractions, SelectedPathFileName, Model.IsX21());

					// Handlers are removed once the push completes; if the push throws, they
					// remain attached.
					Pusher.SendMessage -= OnUpdateProgress;
					Pusher.SendProgress -= OnUpdateProgressBar;
					CancelCloseButtonText = Resources.GIDS_close;
					cancelCloseButtonIsClose = true;
				}
			}
		}

		/// <summary>
		/// Update progress message - new message is sent
		/// </summary>
		/// <param name="pusher">The sender</param>
		/// <param name="e">The event arguments for progress</param>
		void OnUpdateProgress(PushSpartanSettings pusher, SettingsPushArgs e)
		{
			StatusMessage = e.Message;
		}

		/// <summary>
		/// Update progress bar visibility - new message is sent
		/// </summary>
		/// <param name="pusher">The sender</param>
		/// <param name="e">The event arguments for progress</param>
		void OnUpdateProgressBar(PushSpartanSettings pusher, ProgressPushArgs e)
		{
			ProgressBarIsVisible = e.IsVisible;
		}

		/// <summary>
		/// Clear all meters to be pushed
		/// </summary>
		void ClearAllMeters()
		{
			// This could be a simple binding on the popup
			foreach (ISpartanMeterViewModel<ISpartanMeterModel> meterVm in PushList)
			{
				meterVm.IsSelectedForSettingsPush = false;
			}

			MeterSelected = false;
		}

		#endregion

		#region Dispose logic

		Boolean _isDisposed;

		/// <summary>
		/// Whether or not this instance has been disposed
		/// </summary>
		public Boolean IsDisposed
		{
			get => _isDisposed;
			set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
		}

		/// <inheritdoc/>
		protected override void Dispose(Boolean disposing)
		{
			try
			{
				if (!_isDisposed)
				{
					IsDisposed = true;
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#endregion
	}
}
