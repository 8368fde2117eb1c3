/*
 * Runs a two-way synchronization of database tables between the PC-side meter and another device,
 * sending every read and write as a JSON query to the "/sdk?func=dbquery" endpoint or, in batches,
 * to "/sdk?func=dbquerybulk". Sync checks that both schema versions match and reads each side's
 * last sync time from SyncHistory. It merges duplicate Models and Manufacturers, then walks
 * TablesToSync in order, copying newly created rows and sending newer modifications each way.
 * Finally it stamps the same sync time into both SyncHistory tables. The static _pc is set only
 * while Sync runs, so the send helpers can tell which side each write went to for the returned
 * SyncMetrics. GenerateCalDueReport separately builds a customer, location and audiometer tree of
 * calibrations due within a day window set in the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SDK.LDDialogServiceStd;

namespace BrireTo.SelmeVex.G4.Utilities
{
	public class DataBaseSync
	{
		/// <summary>
		/// Holds the PC side only for the duration of Sync. The send helpers compare dest against
		/// it by reference, so writes made outside Sync are counted as going to the other device.
		/// </summary>
		static IMeter _pc = null;

		/// <summary>
		/// The order matters: each table is fully copied and updated before the next one starts, so
		/// this order decides which rows already exist when dependent rows arrive.
		/// </summary>
		private static readonly string[] TablesToSync = new string[]
			{ "SyncHistory", "Images", "Manufacturers", "Models", "Customers", "Locations", "Meters", "Preamps", "Microphones", "Couplers", "Mastoids", "ReceiverSets", "Calibrators", "MastoidCouplerResponseXref", "Transducers", "Audiometers", "TestSuiteResults", "Booths", "FrequencyResults", "DistortionResults", "HearingLevelResults", "LinearityResults", "PulseResults", "CrossTalkResults", "FreqModulationResults", "NarrowBandResults", "BroadBandResults", "SpeechResults", "SpeechDistortionResults", "BoothTestResults", "AmbientResults", "EquipmentUsedInTests", "RETSPLSaves" };

		private static readonly string[] TablesToTrim = new string[]{ "FrequencyResults", "DistortionResults", "HearingLevelResults", "LinearityResults", "PulseResults", "CrossTalkResults", "FreqModulationResults", "NarrowBandResults", "BroadBandResults", "SpeechResults", "SpeechDistortionResults", "TestSuiteResults", "AmbientResults", "BoothTestResults" };

		/// <summary>
		/// Tables whose rows carry a ModelId or ManufacturerId column; ResolveConflicts repoints
		/// these when it merges duplicate rows.
		/// </summary>
		private static readonly string[] TablesReferencingModelsAndManufacturers = new string[] {"Meters", "Preamps", "Couplers", "Mastoids", "Microphones", "Calibrators", "Transducers", "Audiometers"};

		private const int SECS_PER_DAY = 60 * 60 * 24;
		/// <summary>
		/// Updates the SyncHistory table on both pc and other with the current time.
		/// </summary>
		/// <param name="pc"></param>
		/// <param name="other"></param>
		public static void UpdateSyncHistory(IMeter pc, IMeter other)
		{
			if (string.IsNullOrEmpty(pc.SerialNumber))
			{
				pc.SerialNumber = EnsurePCIDAvailable();
			}

			// If we've never synced remote configuration before on this device, set up a row in SyncHistory
			JArray localEntries = GetEntries(pc, "SyncHistory", $"ForeignId=\"{other.SerialNumber?.Replace("\"", "\"\"")}\"");
			JArray foreignEntries = GetEntries(other, "SyncHistory", $"ForeignId=\"{pc.SerialNumber?.Replace("\"", "\"\"")}\"");


			// A missing row or a null SyncTime gives 0, which makes the private overload create a
			// SyncHistory row instead of updating one.
			int localTableLastSync = (localEntries?.Count ?? 0) > 0 ? (int?)localEntries[0]["SyncTime"] ?? 0 : 0;
			int foreignTableLastSync = (foreignEntries?.Count ?? 0) > 0 ? (int?)foreignEntries[0]["SyncTime"] ?? 0 : 0;
			// Seconds since SlmConstants.Epoch. Both sides receive this same value, so each side's
			// record of the last sync agrees.
			int syncTime = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;

			UpdateSyncHistory(pc, other.SerialNumber, localTableLastSync, syncTime);

			UpdateSyncHistory(other, pc.SerialNumber, foreignTableLastSync, syncTime);
		}

		/// <summary>
		/// Returns metrics with Status true only when the schemas match and the table pass ran. A
		/// mismatch returns Status false without touching either database.
		/// </summary>
		public static SyncMetrics Sync(IMeter pc, IMeter other)
		{
			_pc = pc;
			SyncMetrics syncMetrics = new SyncMetrics();

			if (string.IsNullOrEmpty(pc.SerialNumber))
			{
				pc.SerialNumber = EnsurePCIDAvailable();
			}

			// test for schema compatibility
			JArray dest = GetEntries(pc, "SchemaInfo");
			JArray src = GetEntries(other, "SchemaInfo");
			// Only the first SchemaInfo row is read; a missing table or column leaves the version
			// null and sends control to the mismatch branch.
			int? localSchema = (int?)dest?[0]?["SchemaVersion"];
			int? foreignSchema = (int?)src?[0]?["SchemaVersion"];

			if (localSchema.HasValue && foreignSchema.HasValue && localSchema == foreignSchema)
			{
				// If we've never synced remote configuration before on this device, set up a row in SyncHistory
				dest = GetEntries(pc, "SyncHistory", $"ForeignId=\"{other.SerialNumber?.Replace("\"", "\"\"")}\"");
				src = GetEntries(other, "SyncHistory", $"ForeignId=\"{pc.SerialNumber?.Replace("\"", "\"\"")}\"");


				int localTableLastSync = (dest?.Count ?? 0) > 0 ? (int?)dest[0]["SyncTime"] ?? 0 : 0;
				int foreignTableLastSync = (src?.Count ?? 0) > 0 ? (int?)src[0]["SyncTime"] ?? 0 : 0;
				int syncTime = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;

				// This is false only when both recorded sync times are at or after the current
				// second, for example a second Sync within the same second as the last one.
				if (localTableLastSync < syncTime || foreignTableLastSync < syncTime)
				{
					ResolveConflicts(pc, other, "Models", new[] { "Name", "EquipmentType" });
					ResolveConflicts(pc, other, "Manufacturers", new[] { "Name" });

					// Rows created after a side's last sync are new and go as creates. Rows
					// created earlier but modified since then go as updates. The two sets are
					// disjoint for a given timestamp.
					string whereLocal = $"CreatedOn>{localTableLastSync}";
					string whereForeign = $"CreatedOn>{foreignTableLastSync}";
					string whereExtended = $"CreatedOn<={localTableLastSync} AND LastModified>{localTableLastSync}";
					string whereExtendedForeign = $"CreatedOn<={foreignTableLastSync} AND LastModified>{foreignTableLastSync}";

					// N.B. foreach preserves table sync order (order is significant);
					// no need for for loop (preserving FK ground rules is important here)
					foreach (string table in TablesToSync)
					{
						// PC rows created since the other device's last recorded sync become
						// creates on the other device. foreignSeriesOfRows is the mirror case,
						// using the PC's timestamp against the other device.
						JArray SeriesOfRows = GetEntries(pc, table, whereForeign);
						JArray foreignSeriesOfRows = GetEntries(other, table, whereLocal);

						JArray localChangeSet = GetEntries(pc, table, whereExtendedForeign);
						JArray foreignChangeSet = GetEntries(other, table, whereExtended);

						var localResults = ConvertToDictionary(localChangeSet, table);
						var foreignResults = ConvertToDictionary(foreignChangeSet, table);

						// Drops from each change set any row whose Id the other side also changed
						// with a strictly later LastModified, so only the newer edit travels.
						PruneChanges(localResults, foreignResults);

						// Direct I/O devices and HLD 4.6 or later accept batched requests. Older
						// firmware gets one request per row.
						if (other.MeterType == MeterType.DirectIo ||
							other.HldVersion.VersionGreaterOrEqualTo("4.6"))
						{
							// Copies and updates for a table go in one batched stream per
							// direction. SyncHistory rows still travel but are not counted in the
							// metrics.
							SendUpdatesInBulk(other, table, SeriesOfRows, localResults.Values, syncMetrics);
							SendUpdatesInBulk(pc, table, foreignSeriesOfRows, foreignResults.Values, syncMetrics);
						}
						else
						{
							SendUpdates(other, $"c{table}", SeriesOfRows, syncMetrics);
							SendUpdates(pc, $"c{table}", foreignSeriesOfRows, syncMetrics);

							// Passing null metrics keeps SyncHistory updates out of the counts;
							// the creates above still count them.
							SendUpdates(other, $"u{table}", localResults.Values, table != "SyncHistory" ? syncMetrics : null);
							SendUpdates(pc, $"u{table}", foreignResults.Values, table != "SyncHistory" ? syncMetrics : null);

						}
					}

					// Time is taken again after the table pass, so changes made during the pass
					// fall before the stored sync time.
					syncTime = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;

					UpdateSyncHistory(pc, other.SerialNumber, localTableLastSync, syncTime);
					UpdateSyncHistory(other, pc.SerialNumber, foreignTableLastSync, syncTime);

					syncMetrics.Status = true;
				}
			}
			else
			{
				syncMetrics.Status = false;
				// The message box is queued on a thread-pool thread, so Sync returns at once
				// instead of waiting for the user.
				ThreadPool.QueueUserWorkItem(d =>
				{
					MsgBox.Show(Resources.GIDS_AudCalDBMismatchVersion, "",
						System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None,
						System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None,
						DontShowList.ShowAlways);
				});
			}

			// Cleared so later helper calls outside Sync do not attribute metrics to a stale PC
			// reference.
			_pc = null;

			return syncMetrics;
		}

		/// <summary>
		/// With notification disabled or an unparsable window, the report comes back with no
		/// customers and End unset. If a later query fails, the report keeps only what was filled
		/// before it.
		/// </summary>
		public static Models.CalDueReport GenerateCalDueReport(IMeter target)
		{
			Models.CalDueReport ret = new Models.CalDueReport();

			// the settings are tricky, but these are the rules
			// 1) if [NotifyOfCalDue] is not there, that means do not notify (DEFAULT - could also come from user wiping out registry)
			// 2) [NotificationWindow] is the number of days to look into the future
			if (RegistryAccess.Instance.Get("Options", "NotifyOfCalDue", false))
			{
				if (RegistryAccess.Instance.TryGet("Options", "NotificationWindow", out string szNotificationWindow) && int.TryParse(szNotificationWindow, out int notificationWindow))
				{
					JObject jObj = new JObject {};

					// Cutoff in epoch seconds: with NotificationWindow 30, it is now plus 30 ×
					// 86400 = 2,592,000 seconds.
					long oneDayFromNow = (long)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;

					oneDayFromNow += notificationWindow * SECS_PER_DAY;

					ret.End = DateTime.Now.AddSeconds(notificationWindow * SECS_PER_DAY);

					// Selects audiometers whose RecordStatus has the bits with values 1 and 4 both
					// clear and whose calibration falls due before the cutoff.
					jObj["where"] = $"(RecordStatus&5)=0 AND CalDueDate<{oneDayFromNow}";
					jObj["qid"] = "rAudiometers";

					if (target.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(jObj.ToString()), "Results", out JObject local) &&
						target.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes("{\"qid\":\"rModels\", \"where\":\"EquipmentType=6\"}"), "Results", out JObject models))
					{
						Dictionary<string, Dictionary<string, Audiometer>> allLocationsAudiometers = new Dictionary<string, Dictionary<string, Audiometer>>();
						Dictionary<string, Dictionary<string, Location>> allCustomersLocations = new Dictionary<string, Dictionary<string, Location>>();

						Dictionary<string, JObject> audios = new Dictionary<string, JObject>();
						foreach(JObject model in models["Results"]["Models"])
                        {
							// Model rows are indexed by Id so Audiometer.FromJSON can look up each
							// audiometer's model; a repeated Id would throw.
							audios.Add((string)model["Id"], model);
                        }
						// Audiometers are grouped by LocationId; these keys then become the Id
						// list of the location query.
						foreach (JObject jobj in local["Results"]?["Audiometers"])
						{
							if (!allLocationsAudiometers.ContainsKey((string)jobj["LocationId"]))
							{
								allLocationsAudiometers.Add((string)jobj["LocationId"], new Dictionary<string, Audiometer>());
							}
							allLocationsAudiometers[(string)jobj["LocationId"]].Add((string)jobj["Id"], Audiometer.FromJSON(jobj, audios));
						}

						// The Ids are joined unquoted, e.g. "Id in (3,8,12)".
						jObj["where"] = $"Id in ({string.Join(",", allLocationsAudiometers.Keys)})";
						jObj["qid"] = "rLocations";

						if (target.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(jObj.ToString()), "Results", out local))
						{
							foreach (JObject jobj in local["Results"]?["Locations"])
							{
								if (!allCustomersLocations.ContainsKey((string)jobj["CustomerId"]))
								{
									allCustomersLocations.Add((string)jobj["CustomerId"], new Dictionary<string, Location>());
								}
								// Each returned location was requested by an audiometer key, so
								// its audiometer group is looked up directly by the location Id.
								allCustomersLocations[(string)jobj["CustomerId"]].Add((string)jobj["Id"], Location.FromJSON(jobj, allLocationsAudiometers[(string)jobj["Id"]]));
							}

							jObj["where"] = $"Id in ({string.Join(",", allCustomersLocations.Keys)})";
							jObj["qid"] = "rCustomers";

							if (target.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(jObj.ToString()), "Results", out local))
							{
								foreach (JObject jobj in local["Results"]?["Customers"])
								{
									// Customers are likewise found from location keys, so each
									// customer has a location group.
									ret.Customers.Add(Customer.FromJSON(jobj, allCustomersLocations[(string)jobj["Id"]]));
								}

							}
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Creates a SyncHistory row for foreignId when lastSync is null or 0. Otherwise it updates
		/// the existing row's SyncTime in place. The result is not checked.
		/// </summary>
		private static void UpdateSyncHistory(IMeter dest, string foreignId, int? lastSync, int timeStamp)
		{
			var changeSet = new JObject();

			changeSet["args"] = new JObject();
			changeSet["args"]["SyncTime"] = timeStamp;

			if (lastSync is int s && s > 0)
			{
				changeSet["qid"] = "uSyncHistory";
				// Doubling embedded double quotes keeps the serial number inside the quoted
				// literal of the where clause.
				changeSet["where"] = $"ForeignId=\"{foreignId?.Replace("\"", "\"\"")}\"";
			}
			else
			{
				changeSet["qid"] = "cSyncHistory";
				changeSet["args"]["ForeignId"] = foreignId;
			}

			dest.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(changeSet.ToString()), "Results", out _);
		}

		/// <summary>
		/// Ensures that the registry has a value for a PCID. The PCID is a unique identifier
		/// created for this PC when PC running this app was initialized. It uniquely identifies
		/// the specific PC with which a device has sync'd.
		/// </summary>
		/// <returns>the PCID</returns>
		private static string EnsurePCIDAvailable()
		{
			string pcid = RegistryAccess.Instance.Get(null, "PCID", "");

			// Only generated once: later calls read the stored value back, so the PC keeps one
			// identity across syncs.
			if (string.IsNullOrEmpty(pcid))
			{
				pcid = Guid.NewGuid().ToString();

				RegistryAccess.Instance.Set(null, "PCID", pcid);
			}

			return pcid;
		}

		/// <summary>
		/// Reads every row of r&lt;tableName&gt; matching where, following pagination. An empty
		/// result gives an empty array, never null.
		/// </summary>
		private static JArray GetEntries(IMeter src, string tableName, string where = null)
		{
			int resultCode = 0;
			// send qid r<tableName>
			JObject jObj = new JObject();
			JArray ret = new JArray();
			jObj["qid"] = "r" + tableName;
			if (!string.IsNullOrEmpty(where))
            {
				jObj["where"] = where;
            }
			do
			{
				src.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(jObj.ToString()), "Results", out JObject results);
				// A ResultCode of 2 marks a partial answer; the loop asks again until a page
				// returns any other code.
				resultCode = (int)results["ResultCode"];

				JToken arr = results?["Results"]?[tableName];
				if (arr != null)
				{
					foreach (JToken item in arr)
					{
						ret.Add(item);
					}
				}

				// The next page starts after the rows gathered so far; for example, after 250 rows
				// it sends "-1 OFFSET 250".
				jObj["limit"] = $"-1 OFFSET {ret.Count}";
			} while (resultCode == 2);
			// suck json into collection
			return ret;
		}

		/// <summary>
		/// Packs items from an enumerator that is already positioned into one {"items":[...]} body.
		/// A batch stays under 500 KB, unless its only item is larger, and holds at most 199 items. Returns true once the enumerator
		/// is exhausted, and an empty body if nothing fitted.
		/// </summary>
		private static bool GenerateJson(string table, 
										 IEnumerator<JToken> input, out int copyCounter, out int updateCounter, out string body)
		{
			string itemstart = "{\"items\":[";
			string itemend = "]}";
			// True until the first item is written. That item is always taken regardless of size,
			// so a call never returns an empty body while items remain.
			bool itemNumber = true;
			bool first = true;
			bool stackMember = false;
			bool bufferFull = false;
			const int KILOBYTE = 1024;
			const int MAX_SIZE = KILOBYTE * 500;
			int count = 0;
			copyCounter = 0;
			updateCounter = 0;

			body = string.Empty;
			StringBuilder sb = new StringBuilder(MAX_SIZE);

			sb.Append(itemstart);

			do
			{
				string newoBuf = input.Current.ToString(Formatting.None);
				// count also counts the item that gets rejected, so count < 200 caps a batch at
				// 199 items.
				count++;
				// Size is counted in string characters plus one comma. With items of 100,000
				// characters, five fit (500,014 characters), and the sixth would reach 600,015 and
				// is refused.
				if (itemNumber || (sb.Length + newoBuf.Length + 1 < MAX_SIZE && count < 200))
				{
					if (itemNumber)
						itemNumber = false;
					else
						sb.Append(",");

					if (input.Current["qid"].ToString().StartsWith("c"))
						copyCounter++;
					else
						updateCounter++;
					sb.Append(newoBuf);
					stackMember = true;
					// The enumerator advances only after an item is taken. A refused item stays
					// current and opens the next batch.
					bufferFull = !input.MoveNext();
				}
				else
				{
					// Ends the loop without consuming the item that did not fit.
					first = false;
				}
			} while (first && !bufferFull);

			sb.Append(itemend);

			if (stackMember)
				body = sb.ToString();
			else
				body = string.Empty;

			return bufferFull;
		}

		private static void SendUpdatesInBulk(IMeter dest, string table, IEnumerable<JToken> toCopy, 
											  IEnumerable<JToken> toUpdate, SyncMetrics metrics = null)
		{
			// Copies come before updates in the stream, so a row created in this batch run exists
			// before any update that follows it.
			IEnumerator<JObject> iter = 
				toCopy.Select(j => new JObject { ["qid"] = "c" + table, ["args"] = j })
					.Concat(toUpdate.Select(j => new JObject { ["qid"] = "u" + table, ["args"] = j }))
					.GetEnumerator();
			if (iter.MoveNext())
			{
				string body = string.Empty;
				bool bufferFull = false;
				do
				{
					// Each call consumes one batch and reports whether the stream ran out. Counts
					// are added only when the device reports success for the whole batch.
					bufferFull = GenerateJson(table, iter, out int copyCount, out int updateCount, out body);
					if (!string.IsNullOrEmpty(body))
					{
						byte[] payload = Encoding.UTF8.GetBytes(body);
						bool success = dest.GetJSON("/sdk?func=dbquerybulk", payload, "DbResults", out _);
						if (success && table != "SyncHistory")
						{
							if (dest == _pc)
							{
								metrics.AddedOnPC += copyCount;
								metrics.UpdatedOnPC += updateCount;
							}
							else
							{
								metrics.AddedOnOther += copyCount;
								metrics.UpdatedOnOther += updateCount;
							}
						}
					}
				} while (!bufferFull);
			}
		}

		/// <summary>
		/// Sends one request per change, reusing one JObject and replacing only args. Null changes
		/// send nothing, and only successful requests are counted.
		/// </summary>
		private static void SendUpdates(IMeter dest, string qid, IEnumerable<JToken> changes, SyncMetrics metrics = null)
		{
			if (changes != null)
			{
				var changeSet = new JObject();

				changeSet["qid"] = qid;

				foreach (var change in changes)
				{
					changeSet["args"] = change;

					if (dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(changeSet.ToString()), "Success", out _) && metrics != null)
					{
						// The qid prefix decides the counter: "c" counts as added, anything else
						// as updated.
						if (qid.StartsWith("c"))
						{
							if (dest == _pc)
								metrics.AddedOnPC++;
							else
								metrics.AddedOnOther++;
						}
						else
						{
							if (dest == _pc)
								metrics.UpdatedOnPC++;
							else
								metrics.UpdatedOnOther++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Keys rows by their Id token, whose values compare by value. A repeated Id throws, and a
		/// null array gives an empty dictionary.
		/// </summary>
		private static Dictionary<object, JObject> ConvertToDictionary(JArray results, string tableName)
		{
			var d = new Dictionary<object, JObject>();

			if (results != null)
			{
				foreach (JObject jObj in results)
				{
					d.Add(jObj["Id"], jObj);
				}
			}

			return d;
		}

		private static void ResolveConflicts(IMeter pc, IMeter other, string tableName, IList<string> uniqueColumns)
		{
			// Drops the plural "s" and appends "Id", e.g. "Models" becomes "ModelId" and
			// "Manufacturers" becomes "ManufacturerId".
			string name = tableName.Substring(0, tableName.Length - 1) + "Id";
			JArray pcModels = GetEntries(pc, tableName);
			JArray otherModels = GetEntries(other, tableName);
			Dictionary<object, JObject> pcMap = ConvertToDictionary(pcModels, tableName);
			Dictionary<object, JObject> otherMap = ConvertToDictionary(otherModels, tableName);
			Dictionary<string, JObject> pcNameKeywordMap = new Dictionary<string, JObject>();

			// Concatenates the listed column values, e.g. Name "AX" with EquipmentType 6 gives
			// "AX6". Two PC rows with the same key would throw on the Add below.
			Func<JObject, string> makeKey = jobj =>
            {
				string ret = "";

				foreach(string s in uniqueColumns)
                {
					ret += jobj[s].ToString();
                }

				return ret;
            };

			foreach (KeyValuePair<object, JObject> kvp in pcMap)
			{
				pcNameKeywordMap.Add(makeKey(kvp.Value), kvp.Value);
			}

			foreach (KeyValuePair<object, JObject> kvp in otherMap)
			{
				string keepKey = makeKey(kvp.Value);

				// A conflict is the same key under different Ids on each side; matching Ids are
				// the same record and are left to the normal sync.
				if (pcNameKeywordMap.ContainsKey(keepKey) && (string)pcNameKeywordMap[keepKey]["Id"] != (string)kvp.Value["Id"])
				{
					// There's a conflict; merge two records with same name and keyword into single record

					IMeter destMeter = null;
					JObject keepModel = null;
					string oldModelId = null;

					// The earlier-created row wins and is written into the other database. On
					// equal or missing CreatedOn values, the else branch keeps the other device's
					// row.
					if ((int?)pcNameKeywordMap[keepKey]["CreatedOn"] < (int?)kvp.Value["CreatedOn"])
					{
						destMeter = other;
						keepModel = pcNameKeywordMap[keepKey];
						oldModelId = kvp.Value["Id"].ToString();
					}
					else
					{
						destMeter = pc;
						keepModel = kvp.Value;
						oldModelId = pcNameKeywordMap[keepKey]["Id"].ToString();
					}

					// Only the losing side is rewritten; the winning side already holds the kept
					// row.
					UpdateReferences(destMeter, TablesReferencingModelsAndManufacturers, tableName, name, oldModelId, keepModel);
				}
			}
		}

		private static void UpdateReferences(IMeter dest, IEnumerable<string> tables, string referencedTable, 
											 string name, string oldId, JObject newItem)
		{
			var changeSet = new JObject();
			var args = new JObject();

			// rename the to-be-deleted table entry
			args["Name"] = newItem["Name"] + " Replaced:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			// The old row is renamed before the kept row is created, so the two do not share a
			// name when the create runs.
			changeSet["qid"] = "u" + referencedTable;
			changeSet["where"] = $"Id={oldId}";
			changeSet["args"] = args;

			// Each step runs only if the previous one succeeded. A failure leaves the renamed old
			// row and any references not yet moved in place.
			if (dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(changeSet.ToString()), "Success", out _))
			{
				// add new copy
				changeSet.Remove("where");
				changeSet["qid"] = "c" + referencedTable;
				changeSet["args"] = newItem;

				if (dest.GetJSON("/sdk?func=dbquery", Encoding.UTF8.GetBytes(changeSet.ToString()), "Success", out _))
				{
					// fix equipment references
					changeSet["where"] = $"{name}={oldId}";
					// Every referencing table gets rows with name equal to oldId repointed to the
					// kept row's Id. The loop stops at the first table whose update fails.
					args = new JObject();
					args[name] = newItem["Id"];
					changeSet["args"] = args;

					foreach (var table in tables)
					{
						changeSet["qid"] = "u" + table;
						if (!dest.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(changeSet.ToString()), "Success", out _))
							return;
					}

					// remove old copy
					changeSet.Remove("args");
					// The old row is deleted only after every referencing table has been
					// repointed.
					changeSet["qid"] = "d" + referencedTable;
					changeSet["where"] = $"Id={oldId}";
					dest.GetJSON("/sdk?func=dbquery", Encoding.ASCII.GetBytes(changeSet.ToString()), "Success", out _);
				}
			}
		}

		private static Func<KeyValuePair<object, JObject>, bool> PruningPredicate(IDictionary<object, JObject> other)
		{
			// True when the other set holds the same Id with a strictly greater LastModified.
			// Equal times keep both entries.
			return e => other.ContainsKey(e.Key) && (int)other[e.Key]["LastModified"] > (int)e.Value["LastModified"];
		}

		private static void PruneChanges(Dictionary<object, JObject> mergeToOther, IDictionary<object, JObject> mergeToPC)
		{
			if (mergeToOther.Count != 0 && mergeToPC.Count != 0)
			{
				// The PC-side removals are collected before mergeToOther is changed, so both
				// passes compare against the unpruned sets. Example: Id 7 with PC LastModified 100
				// and other 120 leaves only the other device's version, bound for the PC.
				List<object> removeFromPC = new List<object>(from e in mergeToPC where PruningPredicate(mergeToOther)(e) select e.Key);

				foreach (var keyVal in new List<object>(from e in mergeToOther where PruningPredicate(mergeToPC)(e) select e.Key))
				{
					mergeToOther.Remove(keyVal);
				}

				foreach (var keyVal in removeFromPC)
				{
					mergeToPC.Remove(keyVal);
				}
			}
		}
	}
}
