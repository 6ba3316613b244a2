namespace PyEditor.Core.Testing;

/// <summary>The cases of one pytest run, read from its JUnit report; the counts follow from them.</summary>
public sealed record TestRunSummary(IReadOnlyList<TestCaseResult> Cases)
{
    public int Passed => Cases.Count(c => c.Outcome == TestOutcome.Passed);

    /// <summary>Errors are left out, as TestOutcome keeps them apart from failed assertions.</summary>
    public int Failed => Cases.Count(c => c.Outcome == TestOutcome.Failed);
}

/// <summary>
/// One test case. File and Line point at the innermost frame of the failure inside the project
/// when there is one, so a row opens where the test broke.
/// </summary>
public sealed record TestCaseResult(string Name, string ClassName, TestOutcome Outcome, double Seconds)
{
    public string? Message { get; init; }

    public string? Details { get; init; }

    public string? File { get; init; }

    public int? Line { get; init; }

    /// <summary>pytest escapes non-ASCII parameter ids; the display name shows them as written.</summary>
    public string DisplayName => TestNames.DisplayName(Name);

    public string FullName => ClassName.Length == 0 ? Name : ClassName + "." + Name;
}
