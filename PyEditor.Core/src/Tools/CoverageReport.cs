namespace PyEditor.Core.Tools;

/// <summary>The total percentage and the per-file lines from coverage.py's JSON report.</summary>
public sealed record CoverageReport(double Percent, IReadOnlyList<CoverageFile> Files);

/// <summary>One measured file; <see cref="File"/> is absolute so a row can open it.</summary>
public sealed record CoverageFile(string File, double Percent, int Statements, int Missing, IReadOnlyList<int> MissingLines);
