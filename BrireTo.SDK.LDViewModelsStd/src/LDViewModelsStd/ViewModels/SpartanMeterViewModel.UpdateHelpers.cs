/*
 * Partial view-model code for a meter. It formats the dose or Leq display text, copies run-state
 * changes from the model, asks the user to confirm the direction of a firmware change, and runs
 * firmware, options and DFU-mode updates. Each update method gets an IUpdateManager from
 * DevPanelVM's factory when DevPanelVM is set and passes null otherwise. Most other members
 * forward to MyModel. Dispose stops the model's status updates and disposes the subscriptions.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        /// <summary>
        /// Builds display text for two tags and returns an empty string for any other tag. When a
        /// tag's mode condition fails, it falls back to _infoBlock3's value, or to "Was Null" when
        /// that is missing.
        /// </summary>
        private string GetPDoseOrLeq(string tag, float pdose, float leq)
        {
            string rval = string.Empty;

            switch (tag)
            {
                case "TAG_DOSE1_PDOSE":
                    // Any nonzero Dose1Mode shows the percentage with one decimal, so a pdose of
                    // 12.34 gives "P. Dose: 12.3 %".
                    rval = Dose1Mode != 0
                            ? string.Format("P. Dose: {0:0.0} %", pdose)
                            : _infoBlock3?.Value ?? "Was Null";
                    break;

                case "TAG_MEAS_LEQ":
                    int dose1Weight = Dose1Weight;
                    // -1 is passed as the detector argument to
                    // SlmLegacy.MakeLWeightDetectorString, together with the weighting and the
                    // "eq" suffix.
                    int noDetector = -1;

                    // Only the ISO dose mode shows Leq, for example 85.27 becomes "<label>: 85.3
                    // dB". Every other mode shows the fallback text.
                    rval = Dose1Mode == (int)(DoseMode.ISO)
                            ? string.Format("{0}: {1:0.0} dB", SlmLegacy.MakeLWeightDetectorString(dose1Weight, noDetector, "eq"), leq)
                            : _infoBlock3?.Value ?? "Was Null";
                    break;
            }

            return rval;
        }
        /// <summary>
        /// Casts the model's two run-state-change values to int and copies them into the view-model
        /// properties.
        /// </summary>
        private void UpdateMeterRunStateChange()
        {
            MeterRunStateChange1 = (int)Model.MeterRunStateChange1;
            MeterRunStateChange2 = (int)Model.MeterRunStateChange2;
        }

        /// <summary>
        /// Returns whether the user confirmed the update and the BLE comparison flag. The
        /// confirmation text depends on how the chosen versions compare with the meter's current
        /// ones.
        /// </summary>
        private async Task<ValueTuple<bool, bool>> ValidateUpdateVersion(string dfuVersion, string bleVersion)
        {
            bool selectedFirmwareOlder = false;

            // Refreshes status first so that the BLE comparison has a current version to compare
            // against.
            if (MyModel.BleFwVersion == null)
                await MyModel.RefreshStatus(StatusInfo.Status);

            var compareVersionsSemanticDfu = MyModel.CompareVersions(dfuVersion, Model.FirmwareVersion);
            var compareVersionsSemanticBle = MyModel.CompareVersions(bleVersion, MyModel.BleFwVersion);
            // When the DFU versions are equal, the BLE comparison decides the direction. For
            // example, DFU 0 and BLE 1 gives Upgrade.
            if (0 == compareVersionsSemanticDfu)
                compareVersionsSemanticDfu = compareVersionsSemanticBle;

            // The flag is true exactly when the BLE comparison returns 1.
            selectedFirmwareOlder = (1 == compareVersionsSemanticBle);
            UpdateDirection direction = (1 == compareVersionsSemanticDfu ? UpdateDirection.Upgrade
                : (-1 == compareVersionsSemanticDfu ? UpdateDirection.Downgrade : UpdateDirection.SameVersion));

            if (UpdateDirection.SameVersion == direction && selectedFirmwareOlder)
                direction = UpdateDirection.Upgrade;

            var confirmText = string.Empty;
            var versionText = MungeDfuBleVersions(dfuVersion, bleVersion);
            switch (direction)
            {
                case UpdateDirection.Downgrade:
                    confirmText = string.Format(MimeMex.Properties.Resources.GIDS_selectedFirmwareOlderThanCurrent, versionText);
                    break;

                case UpdateDirection.SameVersion:
                    confirmText = string.Format(MimeMex.Properties.Resources.GIDS_selectedFirmwareSameAsCurrent, versionText);
                    break;

                case UpdateDirection.Upgrade:
                default:
                    confirmText = string.Format(MimeMex.Properties.Resources.GIDS_reallyWantToUpgradeFirmware, versionText);
                    break;
            }

            // Without DevPanelVM no dialog is shown, and the result counts as not confirmed.
            var upgradeOk = DevPanelVM?.ShowConfirmUpdateDirection(confirmText) ?? false;
            return (upgradeOk, selectedFirmwareOlder);
        }

        /// <summary>
        /// Closes the meter tab and marks a DFU update in progress. It updates BLE first only when
        /// that is requested and a file name is given. The main DFU update runs only if the BLE
        /// step succeeded or was skipped, and the in-progress flag is then cleared.
        /// </summary>
        protected async Task<JsonResponse> UpdateMeterFirmwareAsync(string dfuFile, string bleFile, bool updateBle, CancellationToken token)
        {
            var rval = new JsonResponse { Success = true };
            UpdateFileType fileType = UpdateFileType.BleFw;

            IUpdateManager updater = null;

            if (DevPanelVM != null)
            {
                DevPanelVM.SendCloseMeterTab(this, true);
                DevPanelVM.DfuModeUpdateInProgress = true;
                updater = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
            }

            if (updateBle && !string.IsNullOrEmpty(bleFile))
                rval = await MyModel.UpdateBleOrOptions(bleFile, false);

            if (rval.Success)
                rval = await MyModel.UpdateMeterAsync(dfuFile, fileType, updater).ConfigureAwait(false);

            if (DevPanelVM != null)
                DevPanelVM.DfuModeUpdateInProgress = false;

            return rval;
        }

        /// <summary>
        /// Applies an injection-ROM options file, reports the UpdateModule stage to the container
        /// if one exists, then reboots the meter and sets the connection type to Both.
        /// </summary>
        protected async Task<JsonResponse> UpdateMeterOptionsAsync(string fileName, CancellationToken token)
        {
            var rval = new JsonResponse();
            UpdateFileType fileType = UpdateFileType.InjectionROM;

            IUpdateManager updater = null;
            if (DevPanelVM != null)
            {
                DevPanelVM.SendCloseMeterTab(this, false);
                updater = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
            }

            rval = await MyModel.UpdateMeterAsync(fileName, fileType, updater).ConfigureAwait(false);
            UpdateStage = UpdateProgressStage.UpdateModule;
            if (Container != null) await Container.SetUpdateStage(this, UpdateStage);

            // The reboot runs whatever rval reports, so new options take effect after the update
            // attempt.
            await MyModel.RebootMeter("Restart for new options");
            MyModel.Connection.ConnectionType = ConnectionType.Both;

            return rval;
        }

        protected async Task<JsonResponse> UpdateDfuModeAsync(string dfuFile, CancellationToken token)
        {
            var rval = new JsonResponse();
            UpdateFileType fileType = UpdateFileType.BleFw;

            IUpdateManager updater = null;

            if (DevPanelVM != null)
            {
                updater = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
            }

            // Unlike the other update paths, this one passes true as the fourth argument and
            // closes no tab.
            rval = await MyModel.UpdateMeterAsync(dfuFile, fileType, updater, true);
            return rval;
        }

        public bool IsSdCardInError => MyModel?.IsSdCardInError ?? false;
        public bool IsSdCardPresent => MyModel?.IsSdCardPresent ?? false;

        /// <summary>
        /// Explicit interface implementation that casts between the int RunMode and
        /// SpartanRunState.
        /// </summary>
        SpartanRunState ISpartanMeterViewModel<ISpartanMeterModel>.RunMode
        {
            get => (SpartanRunState)RunMode;
            set => RunMode = (int)value;
        }

        public Task<JObject> GetPlotMinMaxYVals() => MyModel.GetPlotMinMaxYVals();

        public Task SetPlotMinMaxYVals(JObject vals) => MyModel.SetPlotMinMaxYVals(vals);

        public Task<JArray> GetUnderrangeValues() => MyModel?.GetUnderrangeValues();

        public Task<JArray> GetNoiseFloorValues() => MyModel?.GetNoiseFloorValues();

        public Task<JArray> GetPeakOverload() => MyModel?.GetPeakOverload();

        public Task<JArray> GetNumTHRecs() => MyModel?.GetNumTHRecs();

        /// <summary>
        /// The clock is checked against the PC when the "time" status arrives, so there is
        /// nothing more to set here.
        /// </summary>
        public override Task SetTimeProperties(uint seconds, uint microseconds) => Task.CompletedTask;

        /// <summary>
        /// Only the selected file path from the extracted files is used. The type and token go to
        /// RunUpdateFileAsync.
        /// </summary>
        public Task MultiSelectUpdateMeterAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token)
        {
            return RunUpdateFileAsync(extracted.SelectedFilePath, uft, token);
        }

        protected override void Dispose(bool disposing)
        {
            // The isDisposed guard lets status updates and subscriptions be released only once.
            // base.Dispose is still called on every call.
            if (!isDisposed)
            {
                if (disposing)
                {
                    MyModel.StopStatusUpdates();
                    _disposables?.Dispose();
                }
                isDisposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
