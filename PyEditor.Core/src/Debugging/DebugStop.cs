/*
 * Immutable record bundling a thread id, reason, description and read-only list of StackFrame
 * entries.
 */
using System.Collections.Generic;

namespace PyEditor.Core.Debugging;

public sealed record DebugStop(
    int ThreadId,
    string Reason,
    string Description,
    IReadOnlyList<StackFrame> Frames);
