/*
 * Reads a meter's stored calibration records, publishes them as one message, and routes a database
 * upload to the M831C tab view model. ReadMeterCalibrations reads the normal calibration
 * histories. On M831C and M831 meters it also reads the calibration-check histories. It turns each
 * filled slot into a Calibration with a preamp name and sends the whole list through the default
 * WeakReferenceMessenger. UploadMeterDatabase's flag chooses between a plain upload and a
 * file-pick upload.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// View model representing an instrument in the toolkit.
    /// </summary>
    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        public enum FormatRestoreSet
        {
            FormatAndRestore,
            RestoreOnly,
            FormatOnly,
            FormatExternal
        }

        private enum WrtCalResult
        {
            NotWritten,
            WriteSuccess,
            WriteFailed
        }

        /// <summary>
        /// Reads the meter's calibration histories; ReadMeterCalibrations hands them to the
        /// calibration history log ("Add Calibration").
        /// </summary>
        private void UpdateCalHistoryLog(IMeterModel meter) => _ = ReadMeterCalibrations(meter);

        /// <summary>
        /// A failed first read returns its error at once, with no message sent. Otherwise the
        /// result is the check read's error on M831C and M831, or Success. A failed check read
        /// still lets the normal calibrations already collected be sent. An exception is written to
        /// the console, and the error last assigned is returned; that is Success if the first read
        /// threw.
        /// </summary>
        private static async Task<LDError> ReadMeterCalibrations(IMeterModel meter)
        {
            LDError error = LDError.Success;
            IList<Calibration> calibrations = new List<Calibration>();
            PreampType maxPreampType = PreampType.Unknown;
            var meterType = meter.MeterType;
            // Only M831C and M831 accept up to _831C_INTERNAL; every other model gets Unknown, so
            // there any preamp type with a higher enum value than Unknown is replaced.
            maxPreampType = (meterType == MeterType.M831C || meterType == MeterType.M831)
                ? PreampType._831C_INTERNAL
                : PreampType.Unknown;

            try
            {
                var (readError, calHistory) = await meter.ReadCalHistories();
                error = readError;
                if (error != LDError.Success)
                {
                    return error;
                }

                // A null type array skips the normal entries, but the check read below still runs.
                if (calHistory.type != null)
                {
                    for (int k = 0; k < SlmConstants.CalTypes; k++)
                    {
                        for (int l = 0; l < SlmConstants.CalHists; l++)
                        {
                            // Only slots with a positive calibrationDate become Calibration
                            // entries; slots with zero or less are skipped.
                            if (calHistory.type[k].data[l].calibrationDate > 0)
                            {
                                CalData2_t calData = calHistory.type[k].data[l];
                                // A preamp type below zero or above the highest type this meter
                                // model supports is replaced by Unknown before the name lookup. On
                                // models other than L70E and L70M the upper bound is Unknown.
                                if (calData.preampType < 0 || maxPreampType < calData.preampType)
                                {
                                    calData.preampType = PreampType.Unknown;
                                }

                                string preampName = SlmLegacy.GetPreampName(meter.MeterType, calData.preampType, false);
                                Calibration calibration = new Calibration(CalibrationType.Normal, preampName,
                                    meter.ModelName, meter.SerialNumber, calData, 0f, false);
                                calibrations.Add(calibration);
                            }
                        }
                    }
                }

                if (meter.MeterType == MeterType.M831C || meter.MeterType == MeterType.M831)
                {
                    var (checkError, calCheckHistory) = await meter.ReadCalCheckHistories();
                    error = checkError;
                    if (error == LDError.Success && calCheckHistory.data != null)
                    {
                        for (int j = 0; j < SlmConstants.CalHists; j++)
                        {
                            if (calCheckHistory.data[j].calibrationDate > 0)
                            {
                                CalData2_t checkData = calCheckHistory.data[j];
                                if (checkData.preampType < 0 || maxPreampType < checkData.preampType)
                                {
                                    checkData.preampType = PreampType.Unknown;
                                }

                                string preampName = SlmLegacy.GetPreampName(meter.MeterType, checkData.preampType, false);
                                // Each check slot's reference level comes from the parallel
                                // standardLevel array at the same index; normal calibrations pass
                                // 0f instead.
                                float standardLevel = calCheckHistory.standardLevel[j];
                                Calibration calibration = new Calibration(CalibrationType.CalCheck, preampName,
                                    meter.ModelName, meter.SerialNumber, checkData, standardLevel, false);
                                calibrations.Add(calibration);
                            }
                        }
                    }
                }

                // Listeners never receive an empty list.
                if (calibrations.Count > 0)
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("Add Calibration", calibrations));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
            }

            return error;
        }

        /// <summary>
        /// With sendToAll false the tab's own UploadDatabase runs; true goes through the dev
        /// panel's file-pick upload, which gets SendKeyAndState as a callback. That JObject is
        /// returned unchanged; any other tab type yields {"Result": "Failed"}.
        /// </summary>
        private async Task<JObject> UploadMeterDatabase(bool sendToAll)
        {
            JObject result = new JObject();
            if (MeterTabVM is M831CMeterViewModel m831CMeterViewModel)
            {
                if (!sendToAll)
                {
                    result = await m831CMeterViewModel.UploadDatabase();
                }
                else
                {
                    result = await m831CMeterViewModel.DevPanelVM.UploadDatabaseWithFilePick(SendKeyAndState);
                }
            }
            else
            {
                result["Result"] = "Failed";
            }

            return result;
        }
    }
}
