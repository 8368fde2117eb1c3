/*
 * Narrows IMeterViewModel so that MyModel is an ICalSirenMeterModel, and adds an async query that
 * returns about information as JSON.
 */
using System.Threading.Tasks;
using BrireTo.SDK.ObviRa.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface ICalSirenMeterViewModel : IMeterViewModel
    {
        new ICalSirenMeterModel MyModel { get; }

        public Task<JObject> GetAboutInfo();


    }
}
