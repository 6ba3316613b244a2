/*
 * Immutable, value-compared record carrying a name, value and type as strings, plus a variables
 * reference.
 */
namespace PyEditor.Core.Debugging;

public sealed record DebugVariable(
    string Name,
    string Value,
    string Type,
    int VariablesReference);
