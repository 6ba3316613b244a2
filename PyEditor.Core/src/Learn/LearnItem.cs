namespace PyEditor.Core.Learn;

/// <summary>One shipped lesson, example, guide (SourcePath is a file) or starter project (SourcePath is its folder).</summary>
public sealed record LearnItem(LearnItemKind Kind, string Title, string Summary, string SourcePath);
