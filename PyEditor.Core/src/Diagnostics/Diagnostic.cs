namespace PyEditor.Core.Diagnostics;

/// <summary>
/// One problem a tool reported. Line and column are one-based whatever the tool counts from, so
/// the editor and the Problems panel never convert again.
/// </summary>
public sealed record Diagnostic(string File, int Line, int Column, DiagnosticSeverity Severity, string Message, string Source)
{
    /// <summary>The tool's rule code, such as F401 or return-value, when it gives one.</summary>
    public string? Code { get; init; }

    /// <summary>The rule's documentation page, when the tool names one.</summary>
    public string? Url { get; init; }
}

/// <summary>Error and Warning are counted in the status bar; everything milder is Information.</summary>
public enum DiagnosticSeverity { Error, Warning, Information }
