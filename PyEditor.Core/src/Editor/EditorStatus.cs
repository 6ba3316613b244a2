namespace PyEditor.Core.Editor;

/// <summary>
/// The cursor and indentation the editor page reports for the status bar; Line and Column are
/// one-based like the status bar shows them.
/// </summary>
public sealed record EditorStatus(int Line, int Column, string LineEnding, bool UsesSpaces, int TabSize);
