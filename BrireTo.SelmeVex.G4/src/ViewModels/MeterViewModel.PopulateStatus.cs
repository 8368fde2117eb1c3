/*
 * Polls the meter for status and feeds the returned JSON to UpdateStatus. On slow polls to
 * firmware 4.1.0 or later it first sends a keepalive. A status request is then sent unless the
 * view is closing, already polling or suspended. The request is either the full page status or the
 * minimal status, and it is retried once after an abort if the meter reports Busy. Failed requests
 * and exceptions raise lostConnectionCounter, and every call ends by broadcasting
 * UpdateOpsButtons.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SelmeVex.G4.ViewModels;

// ###########################################################################################
//
//                                      MeterViewModel
//
// ###########################################################################################

public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
{
    #region Public / Private Methods
    /// <summary>
    /// When jsonObject is supplied no command is sent, and success comes only from that object's
    /// Result text.
    /// </summary>
    public async Task PopulateStatus(StatusType type = StatusType.Slow, JObject jsonObject = null)
    {
        bool success = false;
        // C firmware >= V4.1.0 have a new keepalive command for USB port which needs to be sent periodically to avoid COM port timeout
        if ((StatusType.Slow == type) && (Is831C) && MeterFirmwareVersion.VersionGreaterOrEqualTo(4, 1, 0))
        {
            try
            {
                // The keepalive reply is not inspected; only an exception counts toward
                // lostConnectionCounter.
                await Model.SendCommandAsync("/sdk?func=keepalive", "Success");
            }
            catch (Exception e)
            {
                lostConnectionCounter++;
                _logGeneral.Error(e, LogLevel.Warning);
            }
        }
        // InPopulateStatus keeps a second call from starting a poll while one is still awaiting
        // the meter.
        if ((!IsClosing) && (!InPopulateStatus) && (!SuspendStatus))
        {
            InPopulateStatus = true;

            // The first poll is forced to Slow so the full page status is fetched, and the model
            // type flags are copied once here.
            if (FirstStatusUpdate)
            {
                type = StatusType.Slow;
                FirstStatusUpdate = false;
                Is831 = Model.Is831;
                Is831A = Model.Is831A;
                Is831C = Model.Is831C;
                IsHVM = Model.IsHvm;
                IsHVM200 = Model.IsHvm200;
                IsHVM100 = Model.IsHvm100;
                IsDosimeter = Model.IsSpartan;
                IsMultiFileType = Is831;
            }

            try
            {
                long cmdStart = 0;
                long cmdEnd = 0;
                if (jsonObject == null)
                {
                    string cmd = "";

                    // Send command to get meter status.
                    if (StatusType.Slow == type)
                    {
                        cmd = "/sdk?func=getPageStatus";
                    }
                    else
                    {
                        cmd = "/sdk?func=getMinStatus";
                    }

                    // The timestamps bracket only the first request, so abort and retry time is
                    // left out of the average.
                    cmdStart = Stopwatch.GetTimestamp();
                    var response = await Model.SendCommandAsync(cmd, "Success");
                    success = response.Success;

                    jsonObject = response.Json as JObject;
                    cmdEnd = Stopwatch.GetTimestamp();

                    // If the meter answers Busy, the current operation is aborted and the same
                    // command is resent once. If the abort fails, success stays false.
                    if (!success && jsonObject != null && jsonObject["Result"] != null && (string)jsonObject["Result"] == "Busy")
                    {
                        response = await Model.SendCommandAsync("/abort", "Aborted");
                        success = response.Success;
                        if (success)
                        {
                            response = await Model.SendCommandAsync(cmd, "Success");
                            success = response.Success;
                            jsonObject = response.Json as JObject;
                        }
                    }

                    // Update the rolling average command time.
                    if (cmdEnd - cmdStart > 0)
                    {
                        // The average is in Stopwatch ticks and uses integer division; for
                        // example, 300, 600 and 900 ticks give a sum of 1800, a count of 3 and an
                        // average of 600.
                        lock (_timeLock)
                        {
                            CommandCount++;
                            CommandSum += (ulong)(cmdEnd - cmdStart);
                            CommandAverage = CommandSum / CommandCount;
                        }
                    }
                }

                // Update status data with the json data returned from the command.
                if (jsonObject != null && jsonObject["Result"] != null)
                {
                    // The Result text overrides response.Success; any Result containing "Success"
                    // counts as success.
                    success = jsonObject["Result"].ToString().Contains("Success");
                }

                if (success)
                {
                    // The last good status is kept before UpdateStatus consumes it.
                    _lastStatus = jsonObject;
                    UpdateStatus(type, jsonObject);
                }
                else
                {
                    lostConnectionCounter++;
                }
            }
            catch (NullReferenceException ne)
            {
                string status = ne.Message;
                _logGeneral.Error(ne, LogLevel.Warning);
            }
            catch (Exception e)
            {
                lostConnectionCounter++;
                string status = e.Message;
                _logGeneral.Error(e, LogLevel.Warning);
            }
            finally
            {
                // Clearing the flag in finally lets later polls run even after an exception.
                InPopulateStatus = false;
            }
        }

        // The message is sent even when the poll was skipped.
        WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateOpsButtons", ""));
    }

    #endregion
}
