namespace PyEditor.Core.Debugging;

/// <summary>
/// One frame of a paused thread's call stack, as the adapter's stackTrace response gives it.
/// File is null for frames without source on disk (builtins, frozen modules).
/// </summary>
public sealed record StackFrame(int Id, string Name, string? File, int Line);
