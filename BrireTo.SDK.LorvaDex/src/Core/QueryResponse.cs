/*
 * Base for query and dispatcher responses. Each response starts unsuccessful, with
 * HttpLdNoErrorCode and an empty message, until a subclass sets the outcome. Dispose only clears
 * ErrorMsg, and the finalizer just marks the object disposed.
 */
namespace BrireTo.SDK.LorvaDex.Core;

using System;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Defines the parent class for all query/dispatcher responses.
/// </summary>
public class QueryResponse : IQueryResponse, IDisposable
{
    /// <summary>
    /// Matches a literal backslash-r escape with any leading backslashes, a bare carriage return,
    /// or leading zeros after a quoted key's colon, as in "a":007 or "a":-007.
    /// </summary>
    public static readonly Regex DeletableTokens = new Regex(@"(\\*\\r)|(\r)|((?<="":-?)0*(?=[1-9]))",
    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    public static readonly Regex WhitespacePadding = new Regex(@"(\s*:\s*)\+?",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches ---, or whole-word nan, inf or -inf, case-sensitively.
    /// </summary>
    public static readonly Regex InvalidTokens = new Regex(@"(---)|(\b(nan)\b|(-?inf)\b)",
        RegexOptions.Compiled);

    private bool _isDisposed;

    public bool Success { get; set; }
    public LDError Error { get; set; }
    public string? ErrorMsg { get; set; }

    protected QueryResponse()
    {
        Success = false;
        Error = LDError.HttpLdNoErrorCode;
        ErrorMsg = string.Empty;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!this._isDisposed)
        {
            if (disposing)
            {
                // dispose managed state (managed objects)
                this.ErrorMsg = null;
            }
            this._isDisposed = true;
        }
    }

    ~QueryResponse()
    {
        this.Dispose(false);
    }

    public void Dispose()
    {
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
