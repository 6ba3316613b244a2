namespace PyEditor.Core.Debugging;

/// <summary>
/// A request the debug adapter refused, or an adapter that went away. The message is the
/// adapter's own text (for an evaluation, the Python error), so it can be shown as is.
/// </summary>
public sealed class DapException(string message) : Exception(message);
