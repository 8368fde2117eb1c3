using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

/// <summary>
/// Concrete implementation of a 831C Sound Level Meter's ViewModel using MVVM architecture with Reactive Extensions as its Mediator and
/// Reactive UI implementation.
/// </summary>
public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel
{
   #region I831CMeterViewModel Members
   /// <inheritdoc cref="I831CMeterViewModel.UpdateMeter"/>
   public async Task UpdateMeter()
   {
      // A fresh token source is created on each call, replacing the previous one.
      UpdateCts = new CancellationTokenSource();
      #region Common Update codeblock
      UpdateVm = new UpdateMeterDialogViewModel(this, _cache)
      {
         IsModal = false,
         IsFirmwareChecked = true,   // Default state
         IsOptionsChecked = false,
         IsIntEtChecked = false,
         IsUpdateAllChecked = false,
         LastFirmwareFilePath = GetLatestFirmwareUpdateFilePath(),
         LastOptionsFilePath = GetLatestOptionsUpdateFilePath(),
         LastIntEtFilePath = GetLatestIntEtUpdateFilePath(),
         CanDoFirmwareUpdate = FirmwareUpdateAvailable,
         CanDoOptionsUpdate = OptionsUpdateAvailable,
         CanDoIntEtUpdate = IntEtUpdateAvailable,
         UpdateNotice = this.UpdateNotice,
      };

      switch (UpdateType)
      {
         case UpdateType.Firmware:
            // Only the firmware path needs the full property set; options and integrated-data
            // updates skip fetching it.
            if (!(Model.SystemPropsJson?.HasValues ?? false))
            {
               // We need it in order to later call its CopyProperties method after
               //  clearing the submodel contents by getting all the current values.
               await Model.GetAllProperties().ConfigureAwait(false);
            }
            UpdateFilePath = UpdateVm.LastFirmwareFilePath;
            UpdateVm.IsFirmwareChecked = true;
            // A firmware update also selects Update All, so options and integrated data are
            // updated along with it.
            UpdateVm.IsUpdateAllChecked = true;
            break;
         case UpdateType.Options:
            UpdateFilePath = UpdateVm.LastOptionsFilePath;
            UpdateVm.IsOptionsChecked = true;
            break;
         case UpdateType.IntEt:
            UpdateFilePath = UpdateVm.LastIntEtFilePath;
            UpdateVm.IsIntEtChecked = true;
            break;
         // Any other update type leaves the dialog built but starts nothing and changes no
         // progress state.
         default:
            return;
      }
      UpdateVm.LastUpdateType = UpdateType;
      #endregion
      ResetProgress();

      #region SLM UI Specific codeblock

      // When changing Update Type, we are resetting the _timerStartTime.
      //  Therefore, at the end, the final TotalTime calc might NOT
      //  include ALL the time spent using this view for the last use.
      _timerStartTime = LDConstants.Epoch;

      // Progress state is set before the update runs, so the view shows Initializing while it
      // starts.
      IsUpdateInProgress = true;
      UpdateStage = UpdateProgressStage.Initialization;
      UpdateView = UpdateProgressView.Update;
      switch (UpdateType)
      {
         case UpdateType.Firmware:
            await Observable.StartAsync(() => UpdateMeterFirmwareAsync(UpdateFilePath, UpdateFileType.M831CFirmware, UpdateCts.Token));
            break;
         case UpdateType.Options:
            await Observable.StartAsync(() => UpdateMeterFirmwareAsync(UpdateFilePath, UpdateFileType.M831COptions, UpdateCts.Token));
            break;
         case UpdateType.IntEt:
            await Observable.StartAsync(() => UpdateMeterFirmwareAsync(UpdateFilePath, UpdateFileType.IntEtFirmware, UpdateCts.Token));
            break;
         default:
            break;
      }
      #endregion
   }

   private static async Task<Boolean> ReturnTrueAsync()
   {
      return await Observable.Return(true);
   }

   /// <inheritdoc cref="I831CMeterViewModel.DoStandardUpdateWithUI"/>
   public async Task DoStandardUpdateWithUI()
   {
      try
      {
         // With a recovery image set, no reboot is started; the user is only warned and the
         // finally block still runs.
         if (MyModel.IsRecoveryImageSet)
         {
            await ShowWarningMessageAsync(Resources.GIDS_WARNING,
                                          Resources.GIDS_NewSecuritySettingsAppliedAfterReboot,
                                          LDMessageBoxButton.OK).ConfigureAwait(false);
            return;
         }

         IsUpdateInProgress = true;    // Allow RDGen_ProgressControl to stay visible until user hides it -- using IsUpdatePanelVisible prop.

         IsUpdatePanelVisible = true;
         Model.UpdateProgress += OnUpdateProgress;

         // Close the Navigation View.  We want to remain coordinated with other meters going through this process.
         WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

         // Explicitly wait because the above queued operation triggers a tab switch.
         await Task.Delay(500).ConfigureAwait(false);

         // Captured before going offline so the reconnect check after the reboot knows which
         // transport to wait on; with no model or connection it falls back to the enum default,
         // which is not TCP.
         _rebootConnType = Model?.Connection?.ConnectionType ?? default;
         Boolean isTCP = ConnectionType.TCPIP == _rebootConnType;
         UpdateType updateKind = UpdateType.RebootOnly;

         // The meter is taken offline before the update record is registered, so the container
         // lists it as updating only once its live connection is dropped.
         await Container.SetToOffline(this, true).ConfigureAwait(false);
         HasGoneOffline = true;
         IsRebootComplete = false;
         UpdateMessage = Resources.GIDS_waitingForReconnect;
         UpdateStage = UpdateProgressStage.PauseForReconnect;
         _updateMeter = await BrireTo.SDK.LDViewModelsStd.Utilities.UpdateMeter.FactoryCreateAsync(this, updateKind).ConfigureAwait(false);
         // Copies the PauseForReconnect stage set just above, so the container shows the same
         // stage as this screen.
         _updateMeter.UpdateStage = this.UpdateStage;
         _updateMeter.UpdateKind = UpdateKind.Rebooting;
         await Container.AddUpdatingMeter(_updateMeter).ConfigureAwait(false);

         // Wait a suitable amount of time for meters to cycle power: 1 minute (60 seconds)
         await Task.Delay(60000).ConfigureAwait(false);
         // Called only after the fixed 60-second wait, so the total wait can run to that delay
         // plus whatever the 60 passed here allows.
         Boolean success = await CheckRebootComplete(isTCP, 60).ConfigureAwait(false);

         // A failed reconnect only warns the user; the finally block still clears the update flags
         // and reports Finishing.
         if (!success)
         {
            await ShowWarningMessageAsync(Resources.GIDS_WARNING,
                                          Resources.GIDS_UnableToReconnect,
                                          LDMessageBoxButton.OK).ConfigureAwait(false);
         }
      }
      catch (ArgumentNullException)
      {
         // ArgumentNullException is rethrown to the caller; every other exception is swallowed
         // here after formatting.
         throw;
      }
      catch (Exception ex)
      {
         ex.ToFullExceptionString(int.MaxValue);
      }
      finally
      {
         // Unsubscribes the handler attached before going offline; this runs on every path,
         // including the early return above, which exits before the subscribe.
         Model.UpdateProgress -= OnUpdateProgress;
         IsUpdateInProgress = false; // When set to false, pops Status Panel to a top-most layer & re-enables all Command Buttons.
         IsUpdatePanelVisible = false;
         // Regardless of the success or failure of the reboot, allow other meters to go through the same process.
         LDStateFlags.IsAnyMeterUpgrading = false;
         UpdateView = UpdateProgressView.Complete;
         UpdateStage = UpdateProgressStage.Finishing;
         await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
      }
   }

   #endregion
}
