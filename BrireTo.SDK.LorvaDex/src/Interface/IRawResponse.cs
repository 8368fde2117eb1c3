/*
 * Extends IQueryResponse with a nullable raw byte payload and helpers that turn it into text, JSON
 * or a JsonResponse. Cleaning and conversion take a JsonSanitization mode, and each helper has an
 * async version. ConvertRawDataToJson works either on the response's own Data or on bytes passed
 * in explicitly, and it returns null-capable JTokens.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Core;
    using Newtonsoft.Json.Linq;

    public interface IRawResponse : IQueryResponse
    {
        byte[]? Data { get; set; }
        bool HasData { get; }

        string CleanRawDataViaRegex(byte[] data, JsonSanitization sanitize);
        Task<string> CleanRawDataViaRegexAsync(byte[] data, JsonSanitization sanitization);

     
        /// <summary>
        /// Takes and returns a string, so it applies to text that has already been cleaned rather
        /// than to the raw bytes.
        /// </summary>
        string TruncateAtCheckChar(string data);
        Task<string> TruncateAtCheckCharAsync(string data);

        JToken? ConvertRawDataToJson(JsonSanitization sanitization);
        JToken? ConvertRawDataToJson(byte[] rawData, JsonSanitization sanitization);
        Task<JToken?> ConvertRawDataToJsonAsync(JsonSanitization sanitization);

        Task<JToken?> ConvertRawDataToJsonAsync(byte[] rawData, JsonSanitization sanitization);
        JsonResponse JsonResponseFromRawResponse(JsonSanitization sanitization);
        Task<JsonResponse> JsonResponseFromRawResponseAsync(JsonSanitization sanitization);
    }
}
