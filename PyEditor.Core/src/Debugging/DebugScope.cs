/*
 * Immutable, value-compared record holding a scope's name, variables reference and expensive flag.
 */
namespace PyEditor.Core.Debugging;

public sealed record DebugScope(
    string Name,
    int VariablesReference,
    bool Expensive);
