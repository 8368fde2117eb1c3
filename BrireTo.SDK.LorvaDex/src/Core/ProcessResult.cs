/*
 * Carries a completion flag, an optional exit code, and captured output and error text.
 */
namespace BrireTo.SDK.LorvaDex.Core;

public struct ProcessResult
{
    public bool Completed { get; set; }
    public int? ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
}
