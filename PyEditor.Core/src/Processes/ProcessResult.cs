namespace PyEditor.Core.Processes;

/// <summary>
/// The outcome of one <see cref="ProcessRunner.RunAsync"/> call. A process that could not start
/// has exit code -1 and the reason in <see cref="StandardError"/>.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut, bool OutputTruncated)
{
    public bool Succeeded => ExitCode == 0 && !TimedOut;

    /// <summary>Standard output followed by standard error, for tools that report on either stream.</summary>
    public string CombinedOutput => string.IsNullOrEmpty(StandardError) ? StandardOutput
        : string.IsNullOrEmpty(StandardOutput) ? StandardError
        : StandardOutput.TrimEnd('\r', '\n') + Environment.NewLine + StandardError;
}
