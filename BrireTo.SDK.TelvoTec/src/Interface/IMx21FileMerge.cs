using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Addition methods to merge for M22.  Note that CheckDoses is handled in base.
    /// </summary>
    public interface IMx21FileMerge : IM730FileMerge
    {
        /// <summary>
        /// Check LN settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if ok, false otherwise.</returns>
        bool CheckLnData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check daily data.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if ok, false otherwise.</returns>
        bool CheckDailyData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check profile settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if ok, false otherwise.</returns>
        bool CheckProfileData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check range data.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if ok, false otherwise.</returns>
        bool CheckRangeData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check device description.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if ok, false otherwise.</returns>
        bool CheckDeviceDescription(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check Apex/Resound stuff..
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if ok, false otherwise.</returns>
        bool CheckMeasurementHistorySettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Merge Ln data.
        /// </summary>
        /// <returns>Merged data.</returns>
        Task<LnDataSpartan_t> MergeLnData();
        /// <summary>
        /// Merge daily data.
        /// </summary>
        /// <returns>Merged data.</returns>
        Task<DailyNoise_t> MergeDailyNoiseData();
        /// <summary>
        /// Merge profile data.
        /// </summary>
        /// <returns>List of profile values.</returns>
        Task<float[]> MergeProfileData();
        /// <summary>
        /// Merge range data.
        /// </summary>
        /// <returns>List of bytes indicating range over the meas intervals (bins).</returns>
        Task<byte[]> MergeRangeData();
        /// <summary>
        /// Merge device description
        /// </summary>
        /// <returns></returns>
        Task<string> MergeDeviceDesc();
        /// <summary>
        /// Merge measurement history records.
        /// </summary>
        /// <returns>Merged data.</returns>
        Task<IList<SpartanInterval>> MergeMeasHistRecords();
        /// <summary>
        /// Write merge records.
        /// </summary>
        /// <param name="outStream">Output file stream.</param>
        /// <returns>Task.</returns>
        Task WriteMergedMeasHistRecords(FileStream outStream);
    }
}
