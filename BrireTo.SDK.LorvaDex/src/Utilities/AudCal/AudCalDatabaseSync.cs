/*
 * Synchronizes a fixed list of tables between two AudCal databases reached through
 * IAudCalDatabaseComm, and builds a calibration-due report from one of them. Sync first checks
 * that both sides report the same SchemaVersion and reads each side's last sync time. It then
 * fetches, table by table, the rows created or modified since the other side last synced, sends
 * them across, and totals additions and updates in AudCalSyncMetrics. UpdateSyncHistory writes one
 * shared timestamp into both sides' SyncHistory records. GenerateCalDueReport queries audiometers
 * due within a window, then their locations and customers, and nests them into CalDueReport,
 * Customer, Location and Audiometer objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities.AudCal;

/// <summary>
/// All data access goes through the injected IAudCalDatabaseIo. The current time comes from
/// ILdEnvironment, so tests can fix the clock through it. Option values come from
/// IPersistenceManager.
/// </summary>
public class AudCalDataBaseSync(IAudCalDatabaseIo audCalDatabaseIo, ILogProvider logProvider, IPersistenceManager options, ILdEnvironment ldEnvironment)
{
    /// <summary>
    /// The log is taken once at construction and is written only from the catch block in Sync.
    /// </summary>
    private readonly ILogFile _log = logProvider.GetLog(LogType.AudCalDbSync);
    private readonly IAudCalDatabaseIo _audCalDatabaseIo = audCalDatabaseIo;
    private readonly IPersistenceManager _options = options;
    private readonly ILdEnvironment _ldEnvironment = ldEnvironment;

    /// <summary>
    /// Tables are synced in this order. A failed query stops the loop at that table, so the tables
    /// after it wait for the next pass.
    /// </summary>
    private readonly string[] _tablesToSync = [ "SyncHistory","Images","Manufacturers","Models","Customers","Locations","Meters","Preamps","Microphones","Couplers",
                                                "Mastoids","ReceiverSets","Calibrators","MastoidCouplerResponseXref","Transducers","Audiometers",
                                                "TestSuiteResults","Booths","FrequencyResults","DistortionResults","HearingLevelResults","LinearityResults",
                                                "PulseResults","CrossTalkResults","FreqModulationResults","NarrowBandResults","BroadBandResults","SpeechResults",
                                                "SpeechDistortionResults","BoothTestResults","EquipmentUsedInTests","RETSPLSaves" ];

    /// <summary>
    /// Writes the current time as the new sync time on both sides and keeps each side's earlier
    /// SyncTime as the previous value. The response is Success only if both lookups found an
    /// existing record, but the history is written either way.
    /// </summary>
    public async Task<MethodResponse> UpdateSyncHistory(IAudCalDatabaseComm pc, IAudCalDatabaseComm other)
    {
        var result = new MethodResponse{
            ErrorCode = AudCalErrorCode.Error
        };
        // Seconds since SlmConstants.Epoch, truncated to int; the same value is written to both
        // sides so they agree on when the sync happened.
        int timeStamp = (int)(_ldEnvironment.UtcNow - SlmConstants.Epoch).TotalSeconds;

        // Looks up the PC's record about the other device, keyed by the other device's serial
        // number.
        var pcResults = await _audCalDatabaseIo.GetEntries(pc, "SyncHistory", $"ForeignId=\"{other.SerialNumber}\"");
        if (pcResults.ErrorCode == AudCalErrorCode.Success)
        {
            // Only the first matching row is read.
            int pcLastSync = (int)pcResults.Data![0]["SyncTime"]!;
            await _audCalDatabaseIo.UpdateSyncHistory(pc, other.SerialNumber, pcLastSync, timeStamp);
        }
        else
        {
            // No record yet, so 0 is passed as the previous sync time. On a first sync both sides
            // take this branch, both get (0, now), and the method still returns Error.
            await _audCalDatabaseIo.UpdateSyncHistory(pc, other.SerialNumber, 0, timeStamp);
        }

        // Mirrors the PC step with the roles swapped: the other side's record about the PC.
        var otherResults = await _audCalDatabaseIo.GetEntries(other, "SyncHistory", $"ForeignId=\"{pc.SerialNumber}\"");
        if (otherResults.ErrorCode == AudCalErrorCode.Success)
        {
            int otherLastSync = (int)otherResults.Data![0]["SyncTime"]!;
            await _audCalDatabaseIo.UpdateSyncHistory(other, pc.SerialNumber, otherLastSync, timeStamp);
        }
        else
        {
            await _audCalDatabaseIo.UpdateSyncHistory(other, pc.SerialNumber, 0, timeStamp);
        }
        if (pcResults.IsSuccess && otherResults.IsSuccess)
        {
            result.ErrorCode = AudCalErrorCode.Success;
        }

        return result;
    }

    /// <summary>
    /// Runs a full two-way sync when both schema versions match. Table errors and an exception are
    /// appended to the response, which then carries the Error code.
    /// </summary>
    public async Task<MethodResponse<AudCalSyncMetrics>> Sync(IAudCalDatabaseComm pc, IAudCalDatabaseComm other)
    {
        var result = new MethodResponse<AudCalSyncMetrics>(AudCalErrorCode.Success, string.Empty);
        try
        {
            var pcResults = await _audCalDatabaseIo.GetEntries(pc, "SchemaInfo");
            var otherResults = await _audCalDatabaseIo.GetEntries(other, "SchemaInfo");
            if ((pcResults.ErrorCode == AudCalErrorCode.Success) && (otherResults.ErrorCode == AudCalErrorCode.Success))
            {
                // SchemaVersion is read as an int and widened to double, so the comparison is
                // numeric. For example, 12 and 12 match and go on to sync.
                double myVersion = (int)pcResults.Data![0]["SchemaVersion"]!;
                double compareVersion = (int)otherResults.Data![0]["SchemaVersion"]!;

                if (myVersion != compareVersion)
                {
                    // On a mismatch nothing is read or written beyond the schema rows, and no
                    // metrics are added.
                    result.ErrorCode = AudCalErrorCode.VersionMismatch;
                }
                else
                {
                    var (pcLastSync, otherLastSync) = await _audCalDatabaseIo.GetLastSyncTimes(pc, other);
                    int timeStamp = (int)(_ldEnvironment.UtcNow - SlmConstants.Epoch).TotalSeconds;
                    // The tables are transferred only if at least one side last synced before the
                    // current second. If both stored times are at or after now, the result stays
                    // Success with untouched metrics.
                    if ((pcLastSync < timeStamp) || (otherLastSync < timeStamp))
                    {
                        // Clean-up Models & Manufacturers
                        await _audCalDatabaseIo.ResolveConflicts(pc, other, "Models", ["Name", "EquipmentType"]);
                        // This runs before any table is read, so the rows fetched below already
                        // reflect the resolved Models and Manufacturers.
                        await _audCalDatabaseIo.ResolveConflicts(pc, other, "Manufacturers", ["Name"]);

                        // Each last-sync time splits rows into two disjoint sets. With pcLastSync
                        // = 1000, rows on the other side with CreatedOn 1200 are copied to the PC.
                        // Rows with CreatedOn 900 and LastModified 1100 are sent as updates, and
                        // rows touched at or before 1000 are skipped.
                        string queryCopyToPC = $"CreatedOn>{pcLastSync}";
                        string queryCopyToOther = $"CreatedOn>{otherLastSync}";
                        string queryUpdateToPC = $"CreatedOn<={pcLastSync} AND LastModified>{pcLastSync}";
                        string queryUpdateToOther = $"CreatedOn<={otherLastSync} AND LastModified>{otherLastSync}";

                        foreach (string tableName in _tablesToSync)
                        {
                            // Queries cross over: rows read from the PC are filtered by the other
                            // side's last sync time, because they are destined for the other side,
                            // and rows read from the other side use the PC's time.
                            var pcResultsToCopy = await _audCalDatabaseIo.GetEntries(pc, tableName, queryCopyToOther);
                            var otherResultsToCopy = await _audCalDatabaseIo.GetEntries(other, tableName, queryCopyToPC);
                            if (pcResultsToCopy.IsSuccess && otherResultsToCopy.IsSuccess)
                            {
                                var pcResultsToUpdate = await _audCalDatabaseIo.GetEntries(pc, tableName, queryUpdateToOther);
                                var otherResultsToUpdate = await _audCalDatabaseIo.GetEntries(other, tableName, queryUpdateToPC);
                                if (pcResultsToUpdate.IsSuccess && otherResultsToUpdate.IsSuccess)
                                {
                                    // Prepare to merge
                                    var mergeToOther = _audCalDatabaseIo.ConvertToDictionary(pcResultsToUpdate, tableName);
                                    // The changed rows on each side are turned into per-table
                                    // dictionaries. PruneChanges is given both dictionaries before
                                    // any send, so the updates sent below are whatever it leaves
                                    // in them.
                                    var mergeToPC = _audCalDatabaseIo.ConvertToDictionary(otherResultsToUpdate, tableName);
                                    _audCalDatabaseIo.PruneChanges(mergeToOther, mergeToPC);

                                    // Remove duplicates
                                    _audCalDatabaseIo.RemoveDuplicates(
                                        pcResultsToCopy.Data!, otherResultsToCopy.Data!, tableName);

                                    // A DirectIo meter, or an HldVersion at or above 4.6, takes
                                    // the bulk path. Everything else gets separate new-row and
                                    // update sends.
                                    if ((other.MeterType == MeterType.DirectIo)||(other.HldVersion.VersionGreaterOrEqualTo("4.6")))
                                    {
                                        // One bulk call carries both the new rows and the merged
                                        // updates. Item1 of its result is added to the added count
                                        // and Item2 to the updated count.
                                        var copyRes = await _audCalDatabaseIo.SendUpdatesInBulk(other, tableName, pcResultsToCopy.Data!, mergeToOther.Values, result.Data!);
                                        if(copyRes.IsSuccess)
                                        {
                                            // SyncHistory rows are still transferred, but they are
                                            // left out of the reported counts.
                                            if(tableName != "SyncHistory")
                                            {
                                                result.Data!.AddedOnOther += copyRes.Data.Item1;
                                                result.Data!.UpdatedOnOther += copyRes.Data.Item2;
                                            }
                                        }
                                        else
                                        {
                                            // A failed send is recorded and the loop moves on to
                                            // the next table. It does not break, but the failure
                                            // still keeps the sync history from being written
                                            // below.
                                            result.AppendErrorMessage(copyRes.ErrorMessage);
                                        }
                                        copyRes = await _audCalDatabaseIo.SendUpdatesInBulk(pc, tableName, otherResultsToCopy.Data!, mergeToPC.Values, result.Data!);
                                        if(copyRes.IsSuccess)
                                        {
                                            if(tableName != "SyncHistory")
                                            {
                                                result.Data!.AddedOnPC += copyRes.Data.Item1;
                                                result.Data!.UpdatedOnPC += copyRes.Data.Item2;
                                            }
                                        }
                                        else
                                        {
                                            result.AppendErrorMessage(copyRes.ErrorMessage);
                                        }
                                    }
                                    else
                                    {
                                        // In the non-bulk path the new rows go under the table
                                        // name with a "c" prefix, and the merged changes go under
                                        // a "u" prefix in separate calls.
                                        var otherUpdateRes = await _audCalDatabaseIo.SendUpdates(other, $"c{tableName}", pcResultsToCopy.Data!);
                                        if (otherUpdateRes.IsSuccess)
                                        {
                                            if(tableName != "SyncHistory")
                                            {
                                                result.Data!.AddedOnOther += otherUpdateRes.Data;
                                            }
                                        }
                                        else
                                        {
                                            result.AppendErrorMessage(otherUpdateRes.ErrorMessage);
                                        }
                                        var pcUpdateRes = await _audCalDatabaseIo.SendUpdates(pc, $"c{tableName}", otherResultsToCopy!.Data!);
                                        if (pcUpdateRes.IsSuccess)
                                        {
                                            if(tableName != "SyncHistory")
                                            {
                                                result.Data!.AddedOnPC += pcUpdateRes.Data;
                                            }
                                        }
                                        else
                                        {
                                            result.AppendErrorMessage(pcUpdateRes.ErrorMessage);
                                        }
                                        otherUpdateRes = await _audCalDatabaseIo.SendUpdates(other, $"u{tableName}", mergeToOther.Values);
                                        if (otherUpdateRes.IsSuccess)
                                        {
                                            if(tableName != "SyncHistory")
                                            {
                                                result.Data!.UpdatedOnOther += otherUpdateRes.Data;
                                            }
                                        }
                                        else
                                        {
                                            result.AppendErrorMessage(otherUpdateRes.ErrorMessage);
                                        }
                                        pcUpdateRes = await _audCalDatabaseIo.SendUpdates(pc, $"u{tableName}", mergeToPC.Values);
                                        if (pcUpdateRes.IsSuccess)
                                        {
                                            if(tableName != "SyncHistory")
                                            {
                                                result.Data!.UpdatedOnPC += pcUpdateRes.Data;
                                            }
                                        }
                                        else
                                        {
                                            result.AppendErrorMessage(pcUpdateRes.ErrorMessage);
                                        }
                                    }
                                }
                                // Errors from either side's update query are appended before the
                                // loop exits, so both are reported.
                                if (!otherResultsToUpdate.IsSuccess)
                                {
                                    result.AppendErrorMessage(otherResultsToUpdate.ErrorMessage);
                                }
                                if (!pcResultsToUpdate.IsSuccess)
                                {
                                    result.AppendErrorMessage(pcResultsToUpdate.ErrorMessage);
                                }
                                // A failed update query ends the table loop, and the sync history
                                // below then keeps its old time.
                                if (!otherResultsToUpdate.IsSuccess || !pcResultsToUpdate.IsSuccess)
                                {
                                    break;
                                }
                            }
                            if (!otherResultsToCopy.IsSuccess)
                            {
                                result.AppendErrorMessage(otherResultsToCopy.ErrorMessage);
                            }
                            if (!pcResultsToCopy.IsSuccess)
                            {
                                result.AppendErrorMessage(pcResultsToCopy.ErrorMessage);
                            }
                            // A failed copy query ends the table loop the same way as a failed
                            // update query.
                            if (!pcResultsToCopy.IsSuccess || !otherResultsToCopy.IsSuccess)
                            {
                                break;
                            }
                        }
                        // The time is read again after the transfer, so the stored sync time is
                        // not earlier than the last write of this pass. After any failure it is
                        // not stored, so the rows not sent go with the next pass.
                        timeStamp = (int)(_ldEnvironment.UtcNow - SlmConstants.Epoch).TotalSeconds;
                        if (result.IsSuccess)
                        {
                            await _audCalDatabaseIo.UpdateSyncHistory(pc, other.SerialNumber, pcLastSync, timeStamp);
                            await _audCalDatabaseIo.UpdateSyncHistory(other, pc.SerialNumber, otherLastSync, timeStamp);
                        }
                    }
                }
            }
            // If either schema read failed, its message is appended here and no table is touched.
            if (!pcResults.IsSuccess)
            {
                result.AppendErrorMessage(pcResults.ErrorMessage);
            }
            if (!otherResults.IsSuccess)
            {
                result.AppendErrorMessage(otherResults.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Writes already made before the exception stay in place. The message is appended to
            // the response, and the sync history is not updated because that step comes after the
            // failing call.
            _log.Error(ex);
            result.AppendErrorMessage(ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Builds an empty report unless the NotifyOfCalDue option is on or force is true. Otherwise it
    /// chains three queries: audiometers, then their locations, then those locations' customers.
    /// Each level is keyed by the parent's id, so the objects can be nested.
    /// </summary>
    public async Task<CalDueReport> GenerateCalDueReport(IAudCalDatabaseComm target, bool force)
    {
        var report = new CalDueReport();
        if (_options.Get("Options", "NotifyOfCalDue", false)! || force)
        {
            // The window defaults to 14 days when the option is missing.
            int interval = _options.Get("Options", "NotificationWindow", 14)!;
            JObject query;

            var query2 = new JObject();
            {
                // The window end is expressed in seconds since SlmConstants.Epoch. With the
                // default interval, 14 × 86,400 = 1,209,600 seconds are added to the current
                // value.
                int epochTime = (int)((_ldEnvironment.UtcNow - SlmConstants.Epoch) + TimeSpan.FromDays(interval)).TotalSeconds;
                
                // End is shown to the user in local time, while the query bound above is computed
                // from UTC.
                report.End = _ldEnvironment.Now.AddDays(interval);
                query = new JObject(){
                        { "where", $"(RecordStatus&5)=0 AND CalDueDate<{epochTime} AND ModelId!={999999}" },
                        { "qid", "rAudiometers" }
                };
                var results = await target.DbQuery(query.ToString(Formatting.None));
                    // This model query supplies the names that Audiometer.FromJSON looks up by
                    // ModelId.
                    query2 = await target.DbQuery("{\"qid\":\"rModels\", \"where\":\"EquipmentType=6\"}");
                // Both the audiometer and the model results must be non-empty; otherwise the
                // report comes back with no customers.
                if (results.ContainsKey("Results") && results["Results"]!.HasValues && query2.ContainsKey("Results") && query2["Results"]!.HasValues)
                {
                    var audiometers = new Dictionary<string, Dictionary<string, Audiometer>>();
                    var locations = new Dictionary<string, Dictionary<string, Location>>();

                    var modelMap = new Dictionary<string, JObject>();
                    foreach (var model in query2["Results"]?["Models"]!)
                    {
                        modelMap.Add(((string)model["Id"])!, (JObject)model);
                    }

                    // Audiometers are grouped by LocationId. Its keys become the id list of the
                    // location query.
                    foreach (var entry in results["Results"]?["Audiometers"]!)
                    {
                        if (!audiometers.ContainsKey(((string)entry["LocationId"])!))
                        {
                            audiometers.Add(((string)entry["LocationId"])!, []);
                        }
                        audiometers[((string)entry["LocationId"])!].Add((string)entry["Id"]!, Audiometer.FromJSON((JObject)entry, modelMap));
                    }
                    // The keys are joined with commas. For example, locations "3" and "7" give "Id
                    // in (3,7)".
                    query = new JObject(){
                        { "where", $"Id in ({String.Join(",", audiometers.Keys)})" },
                        { "qid", "rLocations" }
                    };
                    results = await target.DbQuery(query.ToString());
                    if (results.ContainsKey("Results"))
                    {
                        foreach (var entry in results["Results"]?["Locations"]!)
                        {
                            if (!locations.ContainsKey(((string)entry["CustomerId"])!))
                            {
                                locations.Add(((string)entry["CustomerId"])!, []);
                            }
                            // Each location receives the audiometer group collected under its own
                            // Id.
                            locations[((string)entry["CustomerId"])!].Add((string)entry["Id"]!, Location.FromJSON((JObject)entry, audiometers[((string)entry["Id"])!]));
                        }
                        query = new JObject(){
                            { "where", $"Id in ({String.Join(",", locations.Keys)})" },
                            { "qid", "rCustomers" }
                        };
                        results = await target.DbQuery(query.ToString());
                        if (results.ContainsKey("Results"))
                        {
                            foreach (var entry in results["Results"]?["Customers"]!)
                            {
                                // Each customer receives the locations grouped under its Id, so
                                // the report holds customers, each with locations, each with due
                                // audiometers.
                                report.Customers.Add(Customer.FromJSON((JObject)entry, locations[((string)entry["Id"])!]));
                            }
                        }
                    }
                }
            }
        }
        return report;
    }
}

/// <summary>
/// This is the root object of the calibration-due report that GenerateCalDueReport returns.
/// </summary>
public class CalDueReport
{
    public DateTime End { get; set; }

    public string EndString
    {
        get
        {
            // The resource format is filled with End as a short date, so its appearance follows
            // the current culture.
            return string.Format(Resources.GIDS_AudCalDueReportTitle, End.ToShortDateString());
        }
    }

    public ObservableCollection<Customer> Customers { get; set; } = new ObservableCollection<Customer>();
}

public class Customer(string name, IDictionary<string, Location> locations)
{
    public string CustomerName { get; set; } = name;

    public static Customer FromJSON(JObject custJson, IDictionary<string, Location>? locations = null)
    {
        return new Customer((string)custJson["Name"]!, locations!);
    }

    /// <summary>
    /// The Locations collection is built once from the dictionary's values at construction. Later
    /// changes to that dictionary do not show here.
    /// </summary>
    public ObservableCollection<Location> Locations { get; set; } = new ObservableCollection<Location>(locations.Values);
}

public class Location(string name, string address, ContactInfo contact, IDictionary<string, Audiometer>? audiometers = null)
{
    public string EmailBody
    {
        get
        {
            // The list has one line per audiometer, giving model, serial number and due date.
            string audList = string.Join("\n", Audiometers.Select(a => $"{a.Model} SN-{a.SerialNumber} Due By {a.CalDueDate}"));
            // Builds a mailto URI whose subject and fixed body text are percent-encoded. %2C is a
            // comma and %0A is a line break.
            return $"mailto:{Contact.Email}?subject=Calibrating%20Your%20Audiometers&body={Contact.FullName}%2C%0A%0AThe%20follow%20are%20due%20for%20calibration%3A%0A{audList}";
        }
    }

    public string LocationName { get; set; } = name;

    public ContactInfo Contact { get; set; } = contact;

    /// <summary>
    /// An address that trims to one character or fewer is stored as empty. If every address field
    /// in the JSON is missing, FromJSON produces " ,  ", which trims to "," and so becomes "".
    /// </summary>
    public string Address { get; set; } = address.Trim().Length > 1 ? address : "";

    public static Location FromJSON(JObject locJson, IDictionary<string, Audiometer>? audiometers = null)
    {
        string name = (string)locJson["Name"]!;
        // Missing JSON fields format as empty text, which leaves only the spaces and the comma.
        string address = $"{locJson["Address1"]} {locJson["City"]}, {locJson["State"]} {locJson["PostalCode"]}";
        var contact = new ContactInfo((string)locJson["ContactName"]!, (string)locJson["ContactPhone"]!, (string)locJson["ContactEmail"]!);
        return new Location(name, address, contact, audiometers);
    }

    /// <summary>
    /// The audiometer list is copied from the dictionary values when the object is constructed.
    /// </summary>
    public ObservableCollection<Audiometer> Audiometers { get; set; } = new ObservableCollection<Audiometer>(audiometers!.Values);
}

public class Audiometer(string model, string serialNumber, int calDueDate)
{
    public string Model { get; set; } = model;

    public string SerialNumber { get; set; } = serialNumber;

    /// <summary>
    /// calDueDate is seconds after SlmConstants.Epoch; for example 86,400 gives the day after the
    /// epoch.
    /// </summary>
    public DateTime CalDueDate { get; set; } = SlmConstants.Epoch.AddSeconds(calDueDate);

    /// <summary>
    /// The audiometer's ModelId must be one of the keys of modelMap, because the model name is
    /// taken from that entry.
    /// </summary>
    public static Audiometer FromJSON(JObject audJson, Dictionary<string, JObject> modelMap)
    {
        string model = (string)modelMap[(string)audJson["ModelId"]!]["Name"]!;
        string serialNumber = (string)audJson["SerialNumber"]!;
        int calDueDate = (int)audJson["CalDueDate"]!;
        
        return new Audiometer(model, serialNumber, calDueDate);
    }
}

/// <summary>
/// Holds the contact's name, phone and email, which Location reads when it builds the email link.
/// </summary>
public class ContactInfo(string name, string phone, string email)
{
    public string FullName { get; set; } = name;

    public string Phone { get; set; } = phone;

    public string Email { get; set; } = email;
}
