namespace PyEditor.Core.Text;

/// <summary>
/// OldLine and NewLine are 1-based and null on the side where the line does not exist.
/// </summary>
public sealed record DiffLine(DiffLineKind Kind, string Text, int? OldLine, int? NewLine);
