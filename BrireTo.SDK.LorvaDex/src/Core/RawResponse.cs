using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BrireTo.SDK.LorvaDex.Extension.ExceptionExtensions;
using static BrireTo.SDK.LorvaDex.Extension.StringExtensions;
using static BrireTo.SDK.LorvaDex.Utilities.LogFileStd;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Holds a meter reply as raw bytes and turns it into JSON, cleaning and recovering from
    /// trailing junk along the way. Failures are appended to ErrorMsg rather than thrown.
    /// </summary>
    public class RawResponse : QueryResponse, IRawResponse
    {
        private bool _isDisposed;

        public byte[] Data
        {
            get; set;
        }

        public bool HasData => Data is not null && Data.Length > 0;

        public RawResponse() { }

        public RawResponse(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Copies status and data from another response. A null source leaves every property at its
        /// default, and the byte array is shared, not copied.
        /// </summary>
        public RawResponse(IRawResponse raw)
        {
            if (raw is not null)
            {
                Success = raw.Success;
                Error = raw.Error;
                ErrorMsg = raw.ErrorMsg;
                if (raw.HasData)
                {
                    Data = raw.Data;
                }
            }
        }

        /// <summary>
        /// Strips appended error text that some meters send after valid JSON.
        /// Some meters (especially those with FTP-loaded firmware) may append
        /// incomplete error messages after the JSON data like "ERR" or "SYNTAX_ERROR".
        /// This method detects and strips such trailing text.
        /// </summary>
        /// <param name="jsonText">The JSON text potentially containing appended error text</param>
        /// <returns>The cleaned JSON text with appended error text removed</returns>
        private string StripAppendedErrorText(string jsonText)
        {
            if (string.IsNullOrEmpty(jsonText))
            {
                return jsonText;
            }

            try
            {
                // Find the last occurrence of '}' or ']' which should be the end of the JSON structure
                int closingBrace = jsonText.LastIndexOf('}');
                int closingBracket = jsonText.LastIndexOf(']');
                int jsonEnd = Math.Max(closingBrace, closingBracket);

                // jsonEnd > 0 skips a closing character at position zero as well as the not-found
                // case, and the upper bound means nothing follows the last bracket.
                if (jsonEnd > 0 && jsonEnd < jsonText.Length - 1)
                {
                    // Check if there is text after the JSON end
                    string trailingText = jsonText.Substring(jsonEnd + 1).Trim();

                    if (!string.IsNullOrEmpty(trailingText))
                    {
                        // Check for known error patterns that meters might append
                        // Common patterns: "ERR", "SYNTAX_ERROR", or other error text
                        bool isErrorText = trailingText.StartsWith("ERR", StringComparison.OrdinalIgnoreCase) ||
                                           trailingText.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
                                           trailingText.Contains("SYNTAX", StringComparison.OrdinalIgnoreCase);

                        // Only error-looking tails are cut. Any other trailing text is left in
                        // place, so JToken.Parse can still reject it.
                        if (isErrorText)
                        {
                            string cleanedJson = jsonText.Substring(0, jsonEnd + 1);
                            WriteLog($"RawResponse: Stripped appended error text: '{trailingText}'");
                            ErrorMsg = ErrorMsg.AppendMessage($"Meter appended error: {trailingText}");
                            return cleanedJson;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If anything goes wrong during stripping, return original text
            }

            return jsonText;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and then applies the string overload. Null or empty input
        /// gives an empty string without any regex work.
        /// </summary>
        public string CleanRawDataViaRegex(byte[] rawData, JsonSanitization sanitization)
        {
            string result = string.Empty;

            try
            {
                if (rawData is not null && rawData.Length > 0)
                {
                    // Convert the raw data to a string 
                    result = System.Text.Encoding.UTF8.GetString(rawData, 0, rawData.Length);

                    result = CleanRawDataViaRegex(result, sanitization);

                }
            }
            catch (Exception ex)
            {
                var exMsg = ex.ToFullExceptionString();
                var logMessage = $"CleanRawDataViaRegex(): Exception: {exMsg}";
                ErrorMsg = ErrorMsg.AppendMessage(logMessage);
            }

            return result;
        }

        /// <summary>
        /// The steps run in a fixed order: padding first, then deletable tokens, then invalid
        /// tokens. Each one only sees the output of the step before it.
        /// </summary>
        public string CleanRawDataViaRegex(string result, JsonSanitization sanitization)
        {
            try
            {
                if (sanitization.HasFlag(JsonSanitization.WhitespacePadding))
                {
                    result = WhitespacePadding.Replace(result, ":");
                }

                if (sanitization.HasFlag(JsonSanitization.DeletableTokens))
                {
                    result = DeletableTokens.Replace(result, "");
                }

                if (sanitization.HasFlag(JsonSanitization.InvalidTokens))
                {
                    // Invalid tokens become the number -99.9, so the result stays parseable JSON
                    // rather than being dropped.
                    result = InvalidTokens.Replace(result, "-99.9");
                }
            }
            catch (Exception ex)
            {
                var exMsg = ex.ToFullExceptionString();
                var logMessage = $"CleanRawDataViaRegex(): Exception: {exMsg}";
                ErrorMsg = ErrorMsg.AppendMessage(logMessage);
            }

            return result;
        }


        public Task<string> CleanRawDataViaRegexAsync(byte[] rawData, JsonSanitization sanitization)
        {
            return Task.FromResult(CleanRawDataViaRegex(rawData, sanitization));
        }



        /// <summary>
        /// Removes a trailing check sequence. The last '*' must be exactly four characters from the
        /// end. For example, "{...}*A1B" of length 12 has '*' at index 8, which equals 12 - 4, so
        /// it is cut to "{...}". A '*' anywhere else leaves the text as it is, so running this
        /// again on already truncated data changes nothing unless the JSON itself ends that way.
        /// </summary>
        public string TruncateAtCheckChar(string? data)
        {
            string? result = data?.Trim();

            try
            {
                // Because we truncate at the check character now, if we do it again here
                // we will end up with a truncated object.  

                if (!string.IsNullOrEmpty(result) && result.Length >= 4)
                {
                    int expectedPosition = result.Length - 4;
                    int index = result.LastIndexOf("*", StringComparison.InvariantCulture);

                    if (index == expectedPosition && index >= 0)
                    {
                        result = result[..index];
                    }
                }
            }
            catch (Exception ex)
            {
                var exMsg = ex.ToFullExceptionString();
                var logMessage = $"TruncateAtCheckChar(): Exception: {exMsg}";
                ErrorMsg = ErrorMsg.AppendMessage(logMessage);
            }

            return result;
        }

        public Task<string> TruncateAtCheckCharAsync(string data)
        {
            return Task.FromResult(TruncateAtCheckChar(data));
        }


        /// <summary>
        /// If this is RawData being passed in, call the method TO convert it to Json,
        /// else use the stored Json.
        /// </summary>
        /// <param name="sanitization"></param>
        /// <returns></returns>
        public JToken ConvertRawDataToJson(JsonSanitization sanitization)
        {
            return ConvertRawDataToJson(Data, sanitization);
        }

        /// <summary>
        /// Use local data and convert it to Json.
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="sanitization"></param>
        /// <returns></returns>
        public JToken ConvertRawDataToJson(byte[] rawData, JsonSanitization sanitization)
        {
            // Returns an empty JObject instead of null whenever nothing could be parsed, including
            // when the input is null or empty.
            JToken? jToken = null;
            bool recurse = false;  // setting this to true will recurse one time.  That may be useful for attempting to recover from an unsanitized response.
                                   // But I don't see much sense in it.
            bool success = false;

            if (rawData is not null && rawData.Length > 0)
            {
                string data = string.Empty;
                string originalCleanedData = string.Empty; // Store original for fallback

                try
                {
                    // Cleanup the result (with regular expressions)

                    data = CleanRawDataViaRegex(rawData, sanitization);
                    // Keeps the text from before check-char truncation and error stripping, so the
                    // recovery path below starts again from unaltered cleaned text.
                    originalCleanedData = data; // Save before truncation

                    if (sanitization.HasFlag(JsonSanitization.CheckChar))
                    {
                        data = TruncateAtCheckChar(data);
                    }

                    // Strip any appended error text that some meters might send
                    data = StripAppendedErrorText(data);

                    jToken = JToken.Parse(data);
                    success = true;
                }
                catch (JsonReaderException jsonEx)
                {
                    // this error is often encountered when the content is trying to be converted to JToken, which
                    // requires valid json formatting.  In most cases this error will occur when the meter's
                    // firmware sends bad data, or corrupted data from the scanner.
                    var exMsg = jsonEx.ToFullExceptionString();
                    var logMessage = $"ConvertRawDataToJson: JsonReaderException: ";

                    // Try to recover JSON if the error is "Additional text encountered"
                    // This happens when meters append error text after valid JSON
                    if (exMsg.Contains("Additional text encountered", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Try to extract just the JSON part (find the closing brace or bracket)
                            int closingBrace = originalCleanedData.LastIndexOf('}');
                            int closingBracket = originalCleanedData.LastIndexOf(']');
                            var jsonEnd = Math.Max(closingBrace, closingBracket);

                            if (jsonEnd > 0)
                            {
                                var cleanedJson = originalCleanedData.Substring(0, jsonEnd + 1);
                                jToken = JToken.Parse(cleanedJson);
                                // Both the Success property and the local flag are set. The local
                                // flag stops the retry below and the final error report.
                                Success = true;

                                // Log the discarded data for debugging
                                var discardedData = originalCleanedData.Substring(jsonEnd + 1);
                                ErrorMsg = ErrorMsg.AppendMessage($"Discarded corrupt data after JSON: '{discardedData}'");
                                success = true;
                            }
                        }
                        catch (Exception)
                        {
                            // If recovery fails, fall through to normal error handling
                        }
                    }

                    if (!success)
                    {
                        // One retry with every sanitization switched on. Because the retry passes
                        // All, this branch cannot be taken a second time, so the recursion goes at
                        // most one level deep.
                        if (sanitization != JsonSanitization.All)
                        {
                            logMessage = logMessage.AppendMessage("Invalid json detected, make sure this gets fixed in FW and HLD."); //valid for QA, never supposed to happen in production.
                            // Only the first 500 bytes go into the message, to keep ErrorMsg
                            // bounded. A cut in the middle of a multi-byte character decodes as a
                            // replacement character.
                            var rawDataSample = System.Text.Encoding.UTF8.GetString(rawData, 0, Math.Min(rawData.Length, 500));
                            ErrorMsg = ErrorMsg.AppendMessage($"from RawResponse: {logMessage}, Sanitization = {sanitization}, rawData (first 500 chars) = {rawDataSample}");
                            recurse = true;
                        }
                        else
                        {
                            // We already tried with all sanitizations, give up
                            logMessage = logMessage.AppendMessage(exMsg);
                            Success = false;
                            ErrorMsg = ErrorMsg.AppendMessage(logMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var exMsg = ex.ToFullExceptionString();
                    var logMessage = $"EXCEPTION in QueryResponse.cs; ConvertRawDataToJson();  Exc: {exMsg}";

                    WriteLog(logMessage ?? "");
                    Success = false;
                    ErrorMsg = ErrorMsg.AppendMessage(logMessage);
                }

                // The retry result replaces jToken, so any errors appended above stay in ErrorMsg
                // even if the retry succeeds.
                if (recurse)
                {
                    // Attempt to recurse one more time with "All Sanitizations"
                    jToken = ConvertRawDataToJson(rawData, JsonSanitization.All);
                }
            }

            return jToken ?? new JObject();
        }


        public Task<JToken> ConvertRawDataToJsonAsync(JsonSanitization sanitization)
        {
            return ConvertRawDataToJsonAsync(Data, sanitization);
        }

        public Task<JToken> ConvertRawDataToJsonAsync(byte[] rawData, JsonSanitization sanitization)
        {
            return Task.FromResult(ConvertRawDataToJson(rawData, sanitization));
        }


        public JsonResponse JsonResponseFromRawResponse(JsonSanitization sanitization)
        {
            return new JsonResponse(this) { Json = ConvertRawDataToJson(sanitization) };
        }

        public Task<JsonResponse> JsonResponseFromRawResponseAsync(JsonSanitization sanitization)
        {
            return Task.FromResult(JsonResponseFromRawResponse(sanitization));
        }


        /// <summary>
        /// Shows the data as UTF-8 text. If decoding throws, it falls back to a hex string with no
        /// dashes.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return HasData ? System.Text.Encoding.UTF8.GetString(Data!) : string.Empty;
            }
            catch (Exception ex)
            {
                var exMsg = ex.ToFullExceptionString();
                WriteLog($"EXCEPTION in QueryResponse.cs; ToString();  Exc: {exMsg}");
                return HasData ? BitConverter.ToString(Data!).Replace("-", "") : string.Empty;
            }
        }

        /// <summary>
        /// Releases the byte array only on explicit disposal. The flag makes repeated calls
        /// harmless, and the base class is still told on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Data = null;
                }
                _isDisposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
