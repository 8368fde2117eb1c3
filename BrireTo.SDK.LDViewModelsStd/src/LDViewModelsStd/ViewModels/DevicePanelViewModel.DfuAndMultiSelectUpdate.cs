/*
 * Runs two kinds of firmware update for the device panel. One is a single update for a meter in
 * DFU mode, reached through a local Telnet connection. The other is a multi-select update over
 * every busy meter view model that supports it. The DFU path guards itself with a flag set under
 * SyncLock, and on exit it restores the shared progress state from whatever meters remain in
 * UpdatingMeters. The multi-select path waits for extracted files, then sends one meter to the
 * single-meter routine and several to a per-type routine.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Threading.Tasks;
using ContinuationResult = System.Threading.Tasks.ValueTask<BrireTo.SDK.LDDialogServiceStd.LDMessageBoxResult>;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
	public partial class DevicePanelViewModel : ReactiveObservableBase, IDevicePanelViewModel, IShowMessage, IDisposable
	{
		private async Task MeterInDfuModeUpdate(bool promptForMeterType)
		{
			// This unlocked check is only a fast exit, because the locked re-check below decides
			// which caller actually starts.
			if (DfuModeUpdateInProgress)
				return;

			var started = false;
			// Two callers may both pass the first test, but only one sets the flags inside the
			// lock, so a repeated DFU message is dropped.
			lock (SyncLock)
			{
				if (!DfuModeUpdateInProgress)
				{
					started = true;
					DfuModeUpdateInProgress = true;
					IsAnyMeterUpdateInProgress = true;
					UpdateKind = UpdateKind.Dfu;
				}
			}
			if (!started)
			{
				Console.WriteLine("Extraneous DFU mode message...");
				return; // best to just ignore it
			}

			try
			{
				// This starts as true so that, without a prompt, the update goes ahead with the
				// stored DfuMeterType.
				bool? result = true;
				var meterType = DfuMeterType;

				if (promptForMeterType)
				{
					var dfuVm = new DfuMeterTypeDialogViewModel(this)
					{
						SelectedDfuMeterType = DfuMeterType
					};

					result = await DialogService.InvokeCustom(dfuVm);

					meterType = dfuVm.SelectedDfuMeterType;
				}

				// A null or false dialog result cancels the update, and the finally block still
				// clears the flags.
				if (!result.GetValueOrDefault())
					return;

				DfuMeterType = meterType;

				// The chosen meter type goes into both the connection parameters and the
				// connection itself before the model is built.
				var conn = await Connection.FactoryCreateAsync(new ConnectionParams
				{
					connectionType = ConnectionType.Telnet,
					deviceType = DeviceType.Sunhunter,
					meterType = DfuMeterType,
					host = LDConstants.IPv4Localhost,
					port = 0,
					useSecure = false,
					useDefaultPort = true
				});
				conn.MeterType = DfuMeterType;
				var meterModel = await _modelFactory.GetMeterModelAsync(conn);
				var vm = await ViewModelFactory.GetMeterViewModelAsync(meterModel, _commonUtilities, this);
				await vm.Initialization;
				vm.Activator.Activate();
				// Only a Spartan view model runs the DFU command, and any other view model is just
				// cleaned up.
				if (vm is ISpartanMeterViewModel<ISpartanMeterModel> spartan)
				{
					await spartan.UpdateDfuModeCommand.Execute();
				}
				CleanUpVmEntity(vm);
			}
			finally
			{
				DfuModeUpdateInProgress = false;
				// If other meters are still updating, the panel keeps the first one's update kind,
				// and otherwise it falls back to None.
				var meter = UpdatingMeters.Any() ? UpdatingMeters[0] : null;
				IsAnyMeterUpdateInProgress = UpdatingMeters.Any();
				UpdateKind = meter != null ? meter.UpdateKind : UpdateKind.None;
			}
		}

		private async Task RunMultiSelectFirmwareUpdateStampedeTypeAsync(ExtractedFiles extracted, UpdateFileType uft)
		{
			// On failure to get the extracted files, an error is shown and no meter is touched.
			if (!await ObserveExtractedFileReady(10))
			{
				await ShowErrorMessageAsync(Resources.GIDS_ERROR, "Unable to extract firmware file(s).", LDMessageBoxButton.OK).ConfigureAwait(false);
				return;
			}

			var list = ViewModelDictionary.Values.Where((IMeterViewModel x) => (x is IMultiSelectFirmwareUpdate && x.IsBusy)).Select((IMeterViewModel x) => x as IMultiSelectFirmwareUpdate).Select((IMultiSelectFirmwareUpdate x) => (x)).ToList();
			// A single busy meter takes the single-meter path, while zero or several take the
			// branch below.
			if (list.Count == 1)
			{
				await RunSingleMeterFirmwareUpdateFromMultiSelectAsync(list[0], extracted, uft).ConfigureAwait(false);
			}
			else
			{
				if (list.Count > 0)
					await HideMultiSelectColumnForRunningOperationAsync().ConfigureAwait(false);

				var meterType = MultiSelectMeterType;
				switch (meterType)
				{
					case MeterType.Unknown:
						Observable.Defer(() => list.ToObservable())
							.Subscribe(x =>
							{
							},
							ex =>
							{
							},
							() =>
							{
							})
							.DisposeWith(_disposables);
						break;

					// These types are handed to the sequential routine, and a type not listed here
					// leaves the switch without any action.
					case MeterType.M730:
					case MeterType.M730IS:
					case MeterType.MWD730:
					case MeterType.M821:
					case MeterType.M721:
					case MeterType.M821SE:
					case MeterType.M721SE:
					case MeterType.Pro616:
						await ProcessSpartanMetersSequentially(list, extracted, uft).ConfigureAwait(false);
						break;
				}
			}
		}
	}
}
