namespace PyEditor.Core.Tools;

/// <summary>The last result of a task, kept in the project state so it survives a restart.</summary>
public sealed record ToolTaskRecord(string Task, int ExitCode, DateTimeOffset FinishedAt, string Summary);
