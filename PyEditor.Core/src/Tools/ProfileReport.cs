namespace PyEditor.Core.Tools;

/// <summary>
/// A profiled run: its functions, the profiled time in seconds, the number of calls, and the
/// program's own exit code and output (a failing program still has a report up to the failure).
/// </summary>
public sealed record ProfileReport(
    IReadOnlyList<ProfileEntry> Entries,
    double Duration,
    long TotalCalls,
    int ExitCode,
    string Output);
