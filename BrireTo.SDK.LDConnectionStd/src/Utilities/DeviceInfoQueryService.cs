using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDConnectionStd.Interface;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Text;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public class DeviceInfoQueryService : IDeviceInfoQueryService
    {
        private HttpClient? _client = null;
        /// <summary>
        /// Static, so every instance writes its failure messages to the same log.
        /// </summary>
        private static LogType Logging { get; set; } = LogType.MeterConnectionsLog;

        /// <summary>
        /// The ??= means CreateClient runs only while _client is null, so the first request creates
        /// the client and later ones reuse it.
        /// </summary>
        private HttpClient Client => this._client ??= this.CreateClient();

        /// <summary>
        /// Keyed by the endpoint string exactly as passed, so one device written two different ways
        /// gets two entries; it is filled only when calcRoundTripTime is true.
        /// </summary>
        public Dictionary<string, long> RoundTripMilliseconds { get; } = new();

        /// <summary>
        /// Builds the client on the handler from the IHttpClientFactory in the Ioc default
        /// container and also stores it in _client itself, so a direct call still leaves the lazy
        /// property consistent. The 15-second timeout makes a stalled request surface as a
        /// TaskCanceledException in the callers' catch blocks.
        /// </summary>
        private HttpClient CreateClient()
        {
            var factory = Ioc.Default.GetService<IHttpClientFactory>();

            return (_client = new HttpClient(factory.GetHttpClientHandler())
            {
                Timeout = TimeSpan.FromSeconds(15)
            });
        }

        /// <summary>
        /// Starts the disconnect GET without awaiting it and returns an already completed task, so
        /// the caller does not wait for the device and the request's outcome is not seen here; only
        /// exceptions thrown while building or starting the request reach the catch.
        /// </summary>
        public Task Disconnect(string endpoint, bool secure = false)
        {
            try
            {
                string uri1 = (secure ? "https" : "http") + "://" + endpoint + "/sdk?func=disconnect";

                Client.GetAsync(uri1);
            }
            catch (Exception ex)
            {
                var fullException = ex.ToFullExceptionString(int.MaxValue);

                LogFileStd.WriteLog(ex.Message, Logging);
            }

            return Task.CompletedTask;
        }

        public async Task<JObject> GetMeterStatus(string endpoint, bool secure = false, bool calcRoundTripTime = false)
        {
            JObject meterResponse = new JObject();
            bool success = false;
            int retry = 3;

            string message;

            // With retry starting at 3, the test sees 3, 2 and 1 before failing at 0, so there are
            // at most three attempts, and a parsed reply ends the loop early.
            while (retry-- > 0 && !success)
            {
                // Stopwatch defined within the loop so each request is timed separately
                Stopwatch stopwatch = Stopwatch.StartNew();

                try
                {
                    string response = await Client.GetStringAsync((secure ? "https" : "http") + "://" + endpoint + "/sdk?func=getpagestatus");

                    if (calcRoundTripTime)
                    {
                        // Read as soon as the reply arrives, so it covers the request and download
                        // but not the parsing below.
                        long responseTime = stopwatch.ElapsedMilliseconds;

                        // Each new sample is averaged with the stored value, so recent times weigh
                        // most: stored 100 and new 60 give 80, then a new 20 gives 50; integer
                        // division drops any half.
                        if (RoundTripMilliseconds.TryGetValue(endpoint, out long previousResponseTime))
                        {
                            // Calculate the average
                            long newAverage = (previousResponseTime + responseTime) / 2;

                            // Update the dictionary with the new average
                            RoundTripMilliseconds[endpoint] = newAverage;
                        }
                        else
                        {
                            // Add the new response time to the dictionary
                            RoundTripMilliseconds.Add(endpoint, responseTime);
                        }
                    }

                    meterResponse = JObject.Parse(response);
                    // Set before the ResultCode check, so a reply that reports an error still ends
                    // the retries and is returned as is.
                    success = true;

                    message = $"TCP ping {endpoint} {stopwatch.ElapsedMilliseconds}ms";

                    Console.WriteLine(message);

                    // A missing or non-numeric ResultCode makes this cast throw; the general catch
                    // logs it, but success is already true, so the parsed reply is still returned
                    // without another attempt.
                    if ((int)meterResponse["ResultCode"] != 0)
                    {
                        message = "Error response from " + endpoint + ": " + response;
                        Console.WriteLine(message);
                    }
                }
                catch (HttpRequestException requestException)
                {
                    // Each catch below only logs, then the loop tries again while attempts remain.
                    string fullException = requestException.ToFullExceptionString(int.MaxValue);

                    message = "Failed to send request to " + endpoint + ", HttpRequestException: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetMeterStatus(); " + message, Logging);
                }
                catch (TaskCanceledException taskCanceledException)
                {
                    string fullException = taskCanceledException.ToFullExceptionString(int.MaxValue);

                    message = "Request to " + endpoint + " canceled, TaskCanceledException: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetMeterStatus(); " + message, Logging);
                }
                catch (Exception ex)
                {
                    string fullException = ex.ToFullExceptionString(int.MaxValue);

                    message = "Error getting status from " + endpoint + ", Exception: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetMeterStatus(); " + message, Logging);
                }
                finally
                {
                    stopwatch.Stop();
                }
            }

            // Holds an empty JObject when every attempt threw, so callers can detect failure by
            // the absence of ResultCode.
            return meterResponse;
        }

        /// <summary>
        /// Keeps the same retry, timing and empty-on-failure behaviour as GetMeterStatus, but
        /// requests getproperties and does not check ResultCode in the reply.
        /// </summary>
        public async Task<JObject> GetProperties(string endpoint, bool secure = false, PropertyType type = PropertyType.System, bool calcRoundTripTime = false)
        {
            JObject meterResponse = new JObject();
            bool success = false;
            int retry = 3;

            string message;

            while (retry-- > 0 && !success)
            {
                // Stopwatch defined within the loop so each request is timed separately
                Stopwatch stopwatch = Stopwatch.StartNew();

                try
                {
                    // PropertyType.System maps to subset=sys, and every other value maps to
                    // subset=meas.
                    string response = await Client.GetStringAsync((secure ? "https" : "http") + "://" + endpoint + "/sdk?func=getproperties&subset=" + (type == PropertyType.System ? "sys" : "meas"));

                    if (calcRoundTripTime)
                    {
                        long responseTime = stopwatch.ElapsedMilliseconds;

                        if (RoundTripMilliseconds.TryGetValue(endpoint, out long previousResponseTime))
                        {
                            // Calculate the average
                            long newAverage = (previousResponseTime + responseTime) / 2;

                            // Update the dictionary with the new average
                            RoundTripMilliseconds[endpoint] = newAverage;
                        }
                        else
                        {
                            // Add the new response time to the dictionary
                            RoundTripMilliseconds.Add(endpoint, responseTime);
                        }
                    }

                    // Stopped before parsing, so the time printed below matches the recorded round
                    // trip; the later Stop in finally then has no effect.
                    stopwatch.Stop();

                    meterResponse = JObject.Parse(response);
                    success = true;

                    message = $"TCP ping {endpoint} {stopwatch.ElapsedMilliseconds}ms";

                    Console.WriteLine(message);
                }
                catch (HttpRequestException requestException)
                {
                    string fullException = requestException.ToFullExceptionString(int.MaxValue);

                    message = "Failed to send request to " + endpoint + ", HttpRequestException: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetProperties(); " + message, Logging);
                }
                catch (TaskCanceledException taskCanceledException)
                {
                    string fullException = taskCanceledException.ToFullExceptionString(int.MaxValue);

                    message = "Request to " + endpoint + " canceled, TaskCanceledException: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetProperties(); " + message, Logging);
                }
                catch (Exception ex)
                {
                    string fullException = ex.ToFullExceptionString(int.MaxValue);

                    message = "Error getting status from " + endpoint + ", Exception: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetProperties(); " + message, Logging);
                }
                finally
                {
                    stopwatch.Stop();
                }
            }

            return meterResponse;
        }

        /// <summary>
        /// Returns SENTRY whenever neither the model property nor the status reply yields a model,
        /// because the default below is overwritten only on success.
        /// </summary>
        public async Task<MeterType> GetMeterType(string endpoint, bool secure = false)
        {
            MeterType meterType = MeterType.SENTRY;
            string message;

            try
            {
                try
                {
                    byte[] response = await Client.GetByteArrayAsync((secure ? "https" : "http") + "://" + endpoint + "/sdk?func=getproperty&type=string&tag=MODL");

                    // The bytes are decoded as UTF-8, and the "value" field is read as the model
                    // string handed to TaldeFen.
                    string model = (string)JObject.Parse(Encoding.UTF8.GetString(response))["value"];

                    meterType = TaldeFen.GetMeterTypeFromModel(model);
                }
                catch (Exception ex)
                {
                    string fullException = ex.ToFullExceptionString(int.MaxValue);
                    message = "Error getting meter type from " + endpoint + ", Exception: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetMeterType(); " + message, Logging);

                    //try to get meter type via status

                    JObject status = await GetMeterStatus(endpoint, secure);

                    // After three failed attempts GetMeterStatus returns an empty JObject, so this
                    // lookup fails and the default type stays; a Status that is not a JObject is
                    // ignored as well.
                    if (status.TryGetValue("Status", out JToken? statusObject))
                    {
                        //handle JObject case
                        if (statusObject is JObject jObj)
                        {
                            // Prefers sModel, then model, and passes an empty string when neither
                            // is present.
                            var model = (string)jObj["sModel"] ?? (string)jObj["model"] ?? string.Empty;

                            meterType = TaldeFen.GetMeterTypeFromModel(model);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches whatever the fallback path throws, such as errors from the status call
                // or the model mapping, so those errors are logged and meterType is returned as it
                // stands.
                string fullException = ex.ToFullExceptionString(int.MaxValue);
                message = "Error getting status from " + endpoint + ", Exception: " + fullException;

                LogFileStd.WriteLog("DeviceInfoQueryService.cs; GetMeterType(); " + message, Logging);
            }

            return meterType;
        }

        /// <summary>
        /// Sends the time as whole seconds plus microseconds and retries until the device answers
        /// with ResultName "Success", for at most three attempts. Returns the last parsed reply
        /// even when it was not a success, or an empty JObject if no reply parsed.
        /// </summary>
        public async Task<JObject> SetMeterTime(string endpoint, bool secure, long milliseconds)
        {
            JObject meterResponse = new JObject();
            bool success = false;
            int retry = 3;
            string message;

            while (retry-- > 0 && !success)
            {
                try
                {
                    // For example, 12345 ms gives seconds 12 and microseconds 345000, sent as
                    // value=12,345000; negative input keeps a negative remainder, so -1500 becomes
                    // -1 and -500000.
                    long seconds = milliseconds / 1000;
                    long microseconds = (milliseconds % 1000) * 1000;

                    // Type 8 is time. Assuming time is OUT of total memory tags, use tag 1146368050
                    string response = await Client.GetStringAsync((secure ? "https" : "http") + "://" + endpoint + "/sdk?func=setproperty&tagid=" + 1146368050 + "&type=" + 8 + "&index=0&value=" + seconds + "," + microseconds);

                    meterResponse = JObject.Parse(response);

                    // A missing ResultName casts to null and counts as failure, which leads to
                    // another attempt.
                    success = (string)meterResponse["ResultName"] == "Success";
                }
                catch (HttpRequestException requestException)
                {
                    string fullException = requestException.ToFullExceptionString(int.MaxValue);

                    message = "Failed to send request to " + endpoint + ", HttpRequestException: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; SetMeterTime(); " + message, Logging);
                }
                catch (TaskCanceledException taskCanceledException)
                {
                    string fullException = taskCanceledException.ToFullExceptionString(int.MaxValue);

                    message = "Request to " + endpoint + " canceled, TaskCanceledException: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; SetMeterTime(); " + message, Logging);
                }
                catch (Exception ex)
                {
                    string fullException = ex.ToFullExceptionString(int.MaxValue);

                    message = "Error setting meter time for " + endpoint + ", Exception: " + fullException;

                    LogFileStd.WriteLog("DeviceInfoQueryService.cs; SetMeterTime(); " + message, Logging);
                }
            }

            // Callers have to check ResultName themselves, because a non-success reply from the
            // final attempt is returned the same way as a successful one.
            return meterResponse;
        }
    }
}
