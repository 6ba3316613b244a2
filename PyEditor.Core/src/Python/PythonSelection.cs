/*
 * Immutable records with value equality, pairing an optional interpreter string and problem text
 * with a read-only list of path-and-version candidates.
 */
namespace PyEditor.Core.Python;

public sealed record PythonCandidate(string Path, string Version);
public sealed record PythonSelection(string? Interpreter, IReadOnlyList<PythonCandidate> Checked, string? Problem);
