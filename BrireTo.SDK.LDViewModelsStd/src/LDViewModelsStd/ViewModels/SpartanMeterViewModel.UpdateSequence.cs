/*
 * Runs a meter update for the Spartan view model and interprets the progress records that follow
 * it. StartUpdateSequence checks the file, stops the meter if needed, shows the update panel,
 * hooks the model's UpdateProgress event and gets an update manager from the container. For an
 * options update it then registers an UpdateMeter record, pushes the file and reboots the meter.
 * Cleanup always clears the flags, unhooks the handler and reports Done before any captured
 * exception is rethrown. OnUpdateSuccessful moves a record from Success through
 * WaitingForReconnect to Done and builds a result message once the meter is back.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using Humanizer;

using NodaTime;
using NodaTime.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ReactiveUI;
using Splat;


using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;

using BrireTo.SDK.MimeMex.Properties;



using static System.Array;
using static System.Console;
using static System.Diagnostics.Debug;
namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        private enum DoseConfig
        {
            OSHA_PEL,
            OSHA_HC,
            ACGIH,
            NIOSH,
            ISO_9612,
            Custom
        }
        private enum DoseMode
        {
            Dose,
            ISO
        }
        public async Task StartUpdateSequence(
            String filePath,
            UpdateFileType uft = UpdateFileType.BleFw)
        {
            // Stays a default response unless the run state has to be changed below.
            var response = new JsonResponse();

            // A non-empty path to a file that does not exist takes this branch too. The flags are
            // reset before throwing so neither the panel nor the global upgrading flag stays set.
            if (string.IsNullOrEmpty(filePath) ||
                System.IO.File.Exists(filePath) == false)
            {
                this.IsUpdateInProgress = false;
                this.IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(
                    nameof(filePath),
                    "Cannot be null or empty!");
            }

            // If the meter is not in a run state that allows updating, it is asked to stop. The
            // stop counts as successful only when the response text contains "Stop". Otherwise the
            // method returns quietly without throwing.
            if (CheckValidUpdateRunState() == false)
            {
                response = await SetRunStateAsync(
                    RunState.Stopped);
                if (response.ToString().Contains("Stop") == false)
                {
                    this.IsUpdateInProgress = false;
                    this.IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                    return;
                }
            }

            // Holds any failure so the cleanup after the try blocks runs first and the exception
            // is rethrown at the end.
            Exception dispatchable = null;

            try
            {
                try
                {
                    // The panel starts in a waiting state with the progress bar hidden.
                    this.UpdateMessage = Resources.GIDS_waitingForReboot;
                    this.IsProgressBarVisible = false;
                    this.IsUpdateInProgress = true;
                    this.IsUpdatePanelVisible = true;
                    // Removed again in the cleanup, which runs on both success and failure paths.
                    this.Model.UpdateProgress += this.OnUpdateProgress;
                    IUpdateManager iUm = null;

                    // Asks message listeners to close this meter's tab quietly. A one-second pause
                    // follows before the update manager is requested.
                    Messenger.Default.Send(
                        new MessagePayload("CloseMeterTabQuietly", this));


                    await Task.Delay(1000);

                    if (this.Container != null)
                    {
                        if (this.ShowDebug)
                        {
                            "set container.updaterfactory".WriteLine2();
                        }
                        // ConfigureAwait(false) lets the code after this await run off the
                        // captured context, so the property changes that follow may be raised from
                        // a pool thread.
                        iUm = await this.Container.UpdaterFactory.GetUpdateManagerAsync(
                            this.Model.MeterType).ConfigureAwait(false);
                        if (this.ShowDebug)
                        {
                            "set iUm".WriteLine2();
                        }
                    }

                    // With no container, or no manager for this meter type, nothing is sent and
                    // control goes straight to cleanup.
                    if (iUm != null)
                    {
                        this.UpdateStage = UpdateProgressStage.WaitingForForwarderReboot;

                        // Only the Options category has a case in the switch below. For any other
                        // category nothing is sent, but the completion message is still shown.
                        var type = FileTypes.GetUpdateType(uft);

                        // Don't let loss of connection throw us
                        this.HasGoneOffline = false;

                        // The new record carries the current stage, WaitingForForwarderReboot.
                        var updated = await UpdateMeter.FactoryCreateAsync(
                            this, type).ConfigureAwait(false);
                        updated.UpdateStage = this.UpdateStage;
                        switch (type)
                        {
                            case UpdateType.Options:

                                // The version before the update is the current option flags
                                // rendered as text.
                                updated.OldVersion = this.OptionFlags.ToString();

                                // When Container is null this awaits a null Task and throws
                                // NullReferenceException. That lands in the inner catch and is
                                // rethrown after cleanup.
                                await (this.Container?.AddUpdatingMeter(updated));

                                this.UpdateProgressSpeed = 9d;
                                if (this.ShowDebug)
                                {
                                    "this.UpdateProgressSpeed: {0}".FormatWith(
                                        this.UpdateProgressSpeed).WriteLine();
                                }

                                // Sends the file through the update manager. Progress reports
                                // reach OnUpdateProgress through the event hooked above.
                                await (this.MyModel.UpdateMeterAsync(
                                    filePath,
                                    uft,
                                    iUm).ConfigureAwait(false));

                                if (this.ShowDebug)
                                {
                                    "done {0}".FormatWith(
                                        "await(this.MyModel.UpdateMeterAsync(filePath, uft, iUm).ConfigureAwait(this.ContinueOnCapturedContext))").WriteLine();
                                }
                                // Success is reported to the container before the reboot is
                                // requested.
                                this.UpdateStage = UpdateProgressStage.Success;
                                await (this.Container?.SetUpdateStage(
                                    this, this.UpdateStage));

                                await (this.MyModel.RebootMeter("Restart for new options"));

                                // OnUpdateSuccessful treats an eUndefined connection as
                                // disconnected. That moves a Success record on to
                                // WaitingForReconnect.
                                this.Model.Connection.ConnectionType = ConnectionType.eUndefined;
                                break;
                        }

                        // The completion text stays for three seconds with the bar at 100, then it
                        // is cleared.
                        this.UpdateMessage = Resources.GIDS_updateComplete;
                        this.UpdateBar = 100;
                        await Task.Delay(3000);
                        this.UpdateMessage = string.Empty;
                    }

                    iUm = null;

                }
                catch (ArgumentNullException)
                {
                    // Argument errors are rethrown unchanged, and the outer catch captures them
                    // like any other failure.
                    throw;
                }
                catch (Exception e)
                {
                    // The formatted text is not used further. The original exception is rethrown
                    // for the outer catch to capture.
                    var ex = e.ToFullExceptionString();
                    throw;
                }
            }
            catch (Exception e)
            {
                // Captured instead of propagated so that the cleanup below always runs.
                dispatchable = e;
            }

            this.Model.UpdateProgress -= this.OnUpdateProgress;

            // Cleanup marks the view model offline and the stage Done, whether or not the update
            // succeeded.
            this.IsOnline = false;
            this.IsUpdateInProgress = false;
            this.IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            this.UpdateStage = UpdateProgressStage.Done;
            if (this.Container != null)
                await this.Container.SetUpdateStage(
                    this, this.UpdateStage);
            // A half-second pause comes before the container is asked to check its updating
            // meters.
            await Task.Delay(500);
            if (this.Container != null)
                await this.Container.CheckUpdatingMeters(this);

            // ExceptionDispatchInfo rethrows the captured exception and keeps its original stack
            // trace.
            if (dispatchable != null)
            {
                var sti = System.Runtime.ExceptionServices.
                    ExceptionDispatchInfo.Capture(dispatchable);
                sti.Throw();
            }
        }

        /// <summary>
        /// Returns an empty string except on the final Done transition. That happens only when the
        /// record belongs to this view model, the meter is connected again after going offline, and
        /// a serial number can be read.
        /// </summary>
        public async Task<String> OnUpdateSuccessful(UpdateMeter updated)
        {
            var ret = string.Empty;
            var delimiter = Environment.NewLine;

            // If Model is null, connection is null. Reading ConnectionType below then throws,
            // which the catch absorbs, and an empty string is returned.
            var connection = this.Model?.Connection;
            if (this.ShowDebug) { this.UpdateProgressMessage.WriteLine2(); }

            if (updated.UpdateViewModel == this)
            {
                try
                {
                    // eUndefined is the type StartUpdateSequence sets on the connection after
                    // rebooting the meter.
                    var disconnected =
                        connection is OfflineConnection ||
                        connection.ConnectionType == ConnectionType.eUndefined;

                    if (this.ShowDebug)
                    {
                        "[MeterTabViewModel.cs]: IsDisconnected={0}".FormatWith(
                            disconnected).WriteLine2();
                    }

                    switch (updated.UpdateStage)
                    {
                        case UpdateProgressStage.Done:
                            if (this.ShowDebug)
                            {// This is when MM finally comes back online.
                                "MeterTabVM: IsUpdatePanelVisible=false".WriteLine2();
                            }
                            break;

                        // A Success record on a dropped connection moves both stages to
                        // WaitingForReconnect and records that the meter went offline. While the
                        // connection still holds, the stage stays Success.
                        case UpdateProgressStage.Success:
                            if (this.ShowDebug)
                            {// This appears to fire off BEFORE the UpdateDialog 'Done'. It is the point where the Updater is finished with its 'reboot' phase.
                                ($"[MeterTabVM.cs]: stage is {updated.UpdateStage}; " +
                                    $"firing event UpdateStageChangedCompleted").WriteLine();
                            }

                            if (disconnected)
                            {
                                if (this.ShowDebug)
                                {
                                    "[MeterTabVM.cs]: Connection is gone".WriteLine2();
                                }
                                this.UpdateStage = UpdateProgressStage.WaitingForReconnect;
                                updated.UpdateStage = this.UpdateStage;
                                this.HasGoneOffline = true;
                            }
                            break;

                        // While the meter is disconnected, only the waiting text is shown. Once it
                        // is connected again after having gone offline, the about info is read to
                        // confirm it responds.
                        case UpdateProgressStage.WaitingForReconnect:
                            if (this.ShowDebug)
                            {
                                "stage is WaitingForReconnect".WriteLine2();
                            }
                            if (disconnected)
                            {
                                this.UpdateMessage =
                                    Resources.GIDS_waitingForConnection;
                            }
                            else if (this.HasGoneOffline)
                            {
                                if (this.ShowDebug)
                                {
                                    "[MeterTabVM.cs]: Is this the point where we miss the update completed?.".WriteLine();
                                }

                                var ai = await this.GetAboutInfo();

                                // Missing about info or a missing key gives "Error". Then the
                                // stage stays WaitingForReconnect, so a later call with the same
                                // record tries again.
                                var serial = ai?["Serial Number"]?.ToString();

                                if (serial == null)
                                    serial = "Error";

                                if (this.ShowDebug)
                                {
                                    "[MeterTabViewModel.cs]: serial# is {0}".FormatWith(serial).WriteLine2();
                                }

                                if (serial != "Error")
                                {
                                    var ut = updated.UpdateType;

                                    switch (ut)
                                    {
                                        case UpdateType.Firmware:
                                            // Firmware counts as updated only when the combined
                                            // main and BLE version equals the record's NewVersion.
                                            // The message puts the model, serial number and
                                            // firmware on separate tab-indented lines, joined by
                                            // the newline held in delimiter.
                                            var ver = this.MungeDfuBleVersions(this.FwVer, this.BleFwVer);
                                            if (ver == updated.NewVersion)
                                            {
                                                ret = "{0}{5}\t{1}: Spartan 730{5}\t{2}: {3}{5}\t{4}: {6}".FormatWith(
                                                    Resources.GIDS_firmwareUpdateSuccessful, Resources.GIDS_MODEL, Resources.GIDS_SERIAL_NUMBER, this.SerialNumber, Resources.GIDS_firmware, delimiter, ver);
                                            }
                                            else
                                            {
                                                ret = Resources.GIDS_firmwareFailedToUpdate ?? "";
                                            }
                                            break;

                                        case UpdateType.Options:
                                            // The result is the completion text followed, on a new
                                            // line, by the current option flags as text.
                                            var optionsTxt = this.OptionsToText(this.OptionFlags);
                                            ret = Resources.GIDS_optionsUpdateCompleted +
                                                delimiter +
                                                optionsTxt;
                                            break;
                                    }
                                    // Runs for every update type once the serial number is read.
                                    // For a type with no case above, ret stays empty.
                                    this.IsUpdatePanelVisible = false;
                                    this.UpdateStage = UpdateProgressStage.Done;
                                    updated.UpdateStage = this.UpdateStage;
                                }
                            }
                            break;

                        default:
                            if (this.ShowDebug)
                            {
                                ($"[MeterTabVM.cs]: stage is {updated.UpdateStage}; " +
                                $"firing event UpdateStageChangedCompleted")
                                    .WriteLine2();
                            }

                            // For any other stage, the record is raised to this view model's stage
                            // when its underlying integer value is lower, so the record never lags
                            // behind.
                            if ((int)updated.UpdateStage < (int)this.UpdateStage)
                            {
                                updated.UpdateStage = this.UpdateStage;
                            }

                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure is swallowed, and the method returns whatever ret holds, usually
                    // the empty string.
                    var ex = e.ToFullExceptionString();
                }
            }

            return ret;
        }
    }
}
