using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class ResponseExtensions
{
    extension(RawResponse response)
    {
        /// <summary>True for a reply that succeeded and carries data.</summary>
        public bool IsValid() => response?.Success == true && response.HasData;

        /// <summary>The reply's text without surrounding white space, e.g. "1" for a flag the meter set.</summary>
        public string ResponseValue => response?.ToString()?.Trim() ?? string.Empty;
    }
}
