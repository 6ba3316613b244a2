namespace PyEditor.Core.Tools;

/// <summary>One resolved source location returned by definition/reference queries.</summary>
public sealed record LanguageLocation(string FilePath, string RelativePath, int Line, int Column);

/// <summary>One LSP completion item, normalised for the UI.</summary>
public sealed record LanguageCompletion(string Label, string? Detail, int? Kind, string? InsertText);
