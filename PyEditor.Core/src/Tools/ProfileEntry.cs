using PyEditor.Core.Localization;

namespace PyEditor.Core.Tools;

/// <summary>
/// One function of a cProfile report. Calls counts every call and PrimitiveCalls only those that
/// were not recursive; TotalTime is the time spent in the function itself, CumulativeTime
/// includes what it called.
/// </summary>
public sealed record ProfileEntry(
    string Function,
    string File,
    int Line,
    long Calls,
    long PrimitiveCalls,
    double TotalTime,
    double CumulativeTime)
{
    /// <summary>cProfile files C functions (builtins, methods of builtin types) under "~", line 0.</summary>
    public bool IsBuiltin => File == "~";

    public string Location => IsBuiltin ? AppText.T("built-in") : $"{Path.GetFileName(File)}:{Line}";
}
