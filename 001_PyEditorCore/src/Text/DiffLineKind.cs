namespace PyEditor.Core.Text;

/// <summary>
/// Context lines appear on both sides of a diff; only Added and Removed mark changes.
/// </summary>
public enum DiffLineKind { Context, Added, Removed }
