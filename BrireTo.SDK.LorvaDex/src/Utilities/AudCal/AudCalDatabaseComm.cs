using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities.AudCal
{
    /// <summary>
    /// Class responsible for communicating an AudCal operation to a meter.
    /// </summary>
    public class AudCalDatabaseComm : IAudCalDatabaseComm
    {
        /// <summary>
        /// The associated meter instance.
        /// </summary>
        public IMeterModel Meter { get; }

        /// <summary>
        /// The SN of meter.
        /// </summary>
        public string SerialNumber 
        {
            get => Meter.SerialNumber;
        }

        /// <summary>
        /// The HLD version of the meter.
        /// </summary>
        public string HldVersion 
        {
            get => Meter.HldVersion;
        }

        /// <summary>
        /// The model key as understood by HLAPI `LDM.db_query`.
        /// </summary>
        public string ModelKey
        {
            // Direct I/O meters are always keyed as "PC", whatever the meter's own model key
            // holds.
            get => MeterType != MeterType.DirectIo ? Meter.ModelKey : "PC";
        }

        /// <summary>
        /// The type of meter being used.
        /// </summary>
        public MeterType MeterType => Meter.MeterType;

        /// <summary>
        /// Main constructor.
        /// </summary>
        /// <param name="meter">The meter instance.</param>
        /// <param name="options">Persistence manager, to default the PCID if missing.</param>
        public AudCalDatabaseComm(IMeterModel meter, IPersistenceManager options)
        {
            Meter = meter;

            // A meter without a serial number gets the stored per-computer identifier instead, so
            // SerialNumber is never null or empty after construction.
            if (string.IsNullOrEmpty(Meter.SerialNumber))
            {
                Meter.SerialNumber = EnsurePCIDAvailable(options);
            }
        }

        /// <summary>
        /// Performs a database query against the meter using HLAPI `LDM.db_query`.
        /// </summary>
        /// <param name="query">The query string.</param>
        /// <returns>The result.</returns>
        public async Task<JObject> DbQuery(string query)
        {
            JObject? result = null;
            // The query is sent as UTF-8 bytes, so characters outside ASCII reach the meter
            // unchanged.
            using var resp = await Meter.Connection.GetJsonAsync("/sdk?func=dbquery", Encoding.UTF8.GetBytes(query));
            if (resp.Success)
            {
                // A successful response whose JSON is not an object also yields null here.
                result = resp.Json as JObject;
            }

            // Callers never get null: a failed request or non-object reply becomes an empty
            // JObject, indistinguishable from an empty result.
            return result ?? new JObject();
        }

        /// <summary>
        /// Performs a database query against the meter using HLAPI `LDM.db_query_bulk`.
        /// </summary>
        /// <param name="query">The query string.</param>
        /// <returns>The result.</returns>
        public async Task<JObject> BulkDbQuery(string query)
        {
            JObject? result = null;
            // Same handling as DbQuery; only the endpoint differs.
            using var resp = await Meter.Connection.GetJsonAsync("/sdk?func=dbquerybulk", Encoding.UTF8.GetBytes(query));
            if (resp.Success)
            {
                result = resp.Json as JObject;
            }

            return result ?? new JObject();
        }

        /// <summary>
        /// Ensures that a PCID (PC identifier) is set.  Sets if not.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <returns>The value.</returns>
        private string EnsurePCIDAvailable(IPersistenceManager options)
        {
            // Stored under the key "PCID" in the null scope; a missing entry reads as empty, which
            // triggers creation below.
            var pcid = options.Get<string>(null, "PCID", string.Empty);
            if (string.IsNullOrEmpty(pcid))
            {
                // Created only once per computer: later calls read back the persisted value, so
                // every meter without a serial number shares it.
                pcid = Guid.NewGuid().ToString();
                options.Set<string>(null, "PCID", pcid);
            }

            return pcid;
        }
    }
}
