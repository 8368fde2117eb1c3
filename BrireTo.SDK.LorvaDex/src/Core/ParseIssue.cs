/*
 * Holds a parse message and its severity, which defaults to Serious. A null message is stored as
 * an empty string, and the implicit conversion lets code supply a plain string where a ParseIssue
 * is expected.
 */
#nullable enable
using System;

namespace BrireTo.SDK.LorvaDex.Core;

[Serializable]
public class ParseIssue
{
    public string Message { get; set; }
    public IssueSeverity Severity { get; set; }

    public ParseIssue()
    {
        this.Message = string.Empty;
        this.Severity = IssueSeverity.Serious;
    }

    public ParseIssue(string message)
    {
        this.Message = message ?? string.Empty;
        this.Severity = IssueSeverity.Serious;
    }

    public ParseIssue(string message, IssueSeverity severity)
    {
        this.Message = message ?? string.Empty;
        this.Severity = severity;
    }

    public static implicit operator ParseIssue(string message)
    {
        return new ParseIssue(message, IssueSeverity.Serious);
    }

    public override string ToString()
    {
        return this.Message;
    }
}
