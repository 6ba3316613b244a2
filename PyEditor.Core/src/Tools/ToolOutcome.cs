using PyEditor.Core.Diagnostics;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Testing;

namespace PyEditor.Core.Tools;

/// <summary>
/// What one tool run produced. A tool that could not run still returns an outcome, with the reason
/// in <see cref="Unavailable"/>, so the panels show every result through the same path.
/// </summary>
public sealed record ToolOutcome(string Tool, ProcessResult Process, IReadOnlyList<Diagnostic> Diagnostics, string CommandLine)
{
    /// <summary>Null when the tool ran; otherwise why it could not, which the panels may turn into an install offer.</summary>
    public string? Unavailable { get; init; }

    public TestRunSummary? Tests { get; init; }

    public CoverageReport? Coverage { get; init; }

    /// <summary>
    /// The reason also stands in the synthetic process's stderr, so a log that shows the output
    /// explains why nothing ran. Exit code -1 marks a process that never started, as in ProcessResult.
    /// </summary>
    public static ToolOutcome NotAvailable(string tool, string reason) =>
        new(tool, new ProcessResult(-1, "", reason, false, false), Array.Empty<Diagnostic>(), "") { Unavailable = reason };

    /// <summary>One line for the panel header and the stored task record.</summary>
    public string Summary => Unavailable
        ?? (Process.TimedOut ? AppText.T("The tool timed out.")
        : Tests is { } tests ? AppText.F($"{tests.Cases.Count} tests, {tests.Passed} passed, {tests.Failed} failed")
        : Coverage is { } coverage ? AppText.F($"{coverage.Percent:0.#}% covered")
        : Diagnostics.Count > 0 ? AppText.F($"{Diagnostics.Count} problems found")
        // A failed run without any parsed problem is a tool or configuration error, so its exit
        // code is shown rather than a clean result.
        : !Process.Succeeded ? AppText.F($"Exited with code {Process.ExitCode}")
        : Tool == "package" ? AppText.T("Distribution built in dist")
        : AppText.T("No problems found"));
}
