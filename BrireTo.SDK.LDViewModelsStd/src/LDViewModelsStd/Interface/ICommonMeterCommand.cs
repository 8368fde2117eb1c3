/*
 * Declares common meter commands as sync and async pairs. Each command returns its reply as a
 * JObject.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
public interface ICommonMeterCommand
{
        //all cmds must provide both a sync and an
        //async wrapper.
        JObject MeterRun();
        Task<JObject> MeterRunAsync();

        JObject MeterPause();
        Task<JObject> MeterPauseAsync();

        JObject MeterStop();
        Task<JObject> MeterStopAsync();

        JObject MeterStore();
        Task<JObject> MeterStoreAsync();

        /// <summary>
        /// These overloads take a file name and sit beside the parameterless store pair, so both
        /// the sync and async forms exist with and without a name.
        /// </summary>
        JObject MeterStore(string fileName);
        Task<JObject> MeterStoreAsync(string fileName);

        JObject MeterReset();

        Task<JObject> MeterResetAsync();

        JObject MeterRestore();
        Task<JObject> MeterRestoreAsync();

        JObject MeterFormat();
        Task<JObject> MeterFormatAsync();

        JObject MeterFormatRestore();
        Task<JObject> MeterFormatRestoreAsync();

        JObject MeterReboot();
        Task<JObject> MeterRebootAsync();



    }
}
