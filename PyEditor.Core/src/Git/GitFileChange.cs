namespace PyEditor.Core.Git;

/// <summary>
/// One changed path from <c>git status</c>. Path is relative to the repository root with forward
/// slashes, as Git prints it; a rename or copy carries its new path. A file with both staged and
/// unstaged edits is one change with both flags set, so the panel can list it in each section.
/// </summary>
public sealed record GitFileChange(string Path, GitChangeKind Kind, char StatusLetter, bool Staged, bool Unstaged);
