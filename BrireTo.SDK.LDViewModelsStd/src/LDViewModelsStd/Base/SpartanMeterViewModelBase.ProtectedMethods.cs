/*
 * Runs the protected update, error-reporting and teardown steps of a Spartan meter view model. The
 * options and DFU updates get an update manager from the dev panel when one is attached and hand
 * the file to the model's UpdateMeterAsync. Progress is reported by setting UpdateStage and
 * passing it to Container.SetUpdateStage. A failed update is shown in a message dialog after the
 * stage is marked failed. Dispose releases live data, the update view model and subscriptions
 * before the base class disposes.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel
    {
        #region Protected Methods
        protected virtual async Task<JsonResponse> UpdateMeterOptionsAsync(string fileName, UpdateFileType uft, CancellationToken token)
        {
            IUpdateManager updateManager = null;
            if (DevPanelVM != null)
            {
                // The meter tab is closed before the update manager is fetched; without a dev
                // panel the manager stays null and the model gets null.
                DevPanelVM.SendCloseMeterTab(this, false);
                updateManager = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
            }
            var result = await MyModel.UpdateMeterAsync(fileName, uft, updateManager).ConfigureAwait(false);
            IsProgressBarVisible = false;
            IsProgressIndeterminate = false;
            // After the update call returns, the progress bars are hidden and the stage moves on:
            // GettingCalHistory, then a reboot, then Finishing.
            UpdateStage = UpdateProgressStage.GettingCalHistory;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            // Marks the connection type as undefined while the meter restarts and the message
            // shows that it is waiting for a connection.
            Model.Connection.ConnectionType = ConnectionType.eUndefined;
            UpdateMessage = Resources.GIDS_waitingForConnection;
            await MyModel.RebootMeter("Restart for new options").ConfigureAwait(false);
            UpdateStage = UpdateProgressStage.Finishing;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            // Returns the update's own result; the reboot's outcome is not merged into it.
            return result;
        }

        protected virtual async Task<JsonResponse> UpdateDfuModeAsync(string dfuFile, UpdateFileType uft, CancellationToken token)
        {
            JsonResponse retVal = null;
            try
            {
                IUpdateManager updateManager = null;
                if (DevPanelVM != null)
                {
                    // The in-progress flag is cleared in finally, so it resets even when the
                    // update throws.
                    DevPanelVM.DfuModeUpdateInProgress = true;
                    updateManager = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
                }

                retVal = await MyModel.UpdateMeterAsync(dfuFile, uft, updateManager, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var message = ex.ToFullExceptionString();
                // If the exception comes before UpdateMeterAsync returns, retVal is still null, so
                // a new response is built. The full exception text is appended to any existing
                // ErrorMsg. The exception is not rethrown, so callers get Success false instead.
                retVal = retVal ?? new JsonResponse();
                retVal.Success = false;
                retVal.ErrorMsg = retVal.ErrorMsg.AppendMessage(message);
            }
            finally
            {
                if (DevPanelVM != null)
                {
                    DevPanelVM.DfuModeUpdateInProgress = false;
                }
            }

            return retVal;
        }

        protected override async Task OnUpdateBarChanged(int val)
        {
            await Task.Delay(10);
        }

        protected string CreateFirmwareInstalledDateFile()
        {
            var tempFldr = System.IO.Path.GetTempPath();
            // Seconds since 1970-01-01 are taken from local time, not UTC, and truncated to a
            // uint. BitConverter then writes these four bytes in the machine's byte order.
            var seconds = (uint)(DateTime.Now.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            // The file name is fixed, so each call overwrites the previous file in the temp
            // folder.
            var file = System.IO.Path.Combine(tempFldr, "FWInstallDate.bin");
            System.IO.File.WriteAllBytes(file, BitConverter.GetBytes(seconds));
            return file;

        }

        protected override async Task ShowUpdateError(string output)
        {
            UpdateMessage = Resources.GIDS_ERROR;
            UpdateStage = UpdateProgressStage.OperationFailed;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            if (UpdateVm != null && !UpdateVm.IsDisposed)
            {
                // The 1.5 second pause happens only while a live update view model exists. It
                // comes after the failed stage is set and before the dialog.
                await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);
            }
            var messageDialog = new MessageDialogViewModel
            {
                Title = $"Error Updating Meter: {Model.ModelKey}",
                Message = output,
                Button = LDMessageBoxButton.OK,
                Image = LDMessageBoxImage.Error
            };
            await Container.ShowMessageDialog(messageDialog).ConfigureAwait(false);
            // Runs only after the awaited dialog call returns.
            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
        }
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The _isDisposed check means that on repeated calls only base.Dispose runs again.
                // Managed cleanup happens only when disposing is true.
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        MyModel?.StopLiveDataUpdates();

                        UpdateVm?.Dispose();
                        UpdateVm = null;
                        // The observable returned here is subscribed at once and is not awaited.
                        DisposeSerialSubscription(PanelSub).Subscribe();

                        _disposables?.Dispose();
                        _disposables = null;

                    }
                    IsDisposed = true;
                }

            }

            finally
            {
                // Runs in finally, so the base class disposes even if cleanup above throws.
                base.Dispose(disposing);
            }

        }

        #endregion

    }
}
