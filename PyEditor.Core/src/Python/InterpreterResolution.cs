namespace PyEditor.Core.Python;

/// <summary>
/// The interpreter chosen for a project, or why none is available. Executable is null exactly when
/// Problem says why, so callers test IsAvailable before running anything.
/// </summary>
/// <param name="Description">Reads inside sentences such as "pytest is not installed in {Description}".</param>
/// <param name="UsesBundledRuntime">
/// True when the interpreter is the bundled runtime or an environment made from it; only then are the
/// bundled toolchain's Python packages a valid fallback for a missing module.
/// </param>
public sealed record InterpreterResolution(
    InterpreterMode Mode,
    string? Executable,
    string Description,
    bool UsesBundledRuntime,
    string? Problem = null)
{
    public bool IsAvailable => Executable is not null;
}
