/*
 * Runs pytest or coverage through the workspace tools and shows the results in a toolbar over a
 * three-tab pivot: Results, Coverage and Output. Every toolbar action goes through
 * StartOperationAsync, which lets only one operation run at a time and gives it a fresh
 * cancellation token. Each core method saves, refreshes the interpreter, calls Begin, awaits the
 * tool, calls End, and then fills its rows. Test results are kept whole in _allTests, and
 * ApplyFilter copies them into the bound _tests. CloseAsync and Dispose set _closing and cancel
 * the active run, so no new operation can start afterwards.
 */
using PyEditor.App.Controls;
using PyEditor.App.Views;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Tools;
using PyEditor.Core.Testing;
using PyEditor.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;

namespace PyEditor.App.Panels;

/// <summary>
/// Runs pytest and shows per-test results and coverage. Failures are reported to the editor as problem markers.
/// </summary>
public sealed class TestsPanel : UserControl, IDisposable
{
    /// <summary>
    /// Cancellation source for the current operation. It is replaced only after the previous task
    /// has completed.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Task of the current or last operation. StartOperationAsync returns it while it is still
    /// running, so repeated clicks join the same run.
    /// </summary>
    private Task? _runTask;
    /// <summary>
    /// Set on the first CloseAsync call, so later calls get the same task back.
    /// </summary>
    private Task? _closeTask;
    /// <summary>
    /// Once true, StartOperationAsync refuses to start new operations.
    /// </summary>
    private bool _closing;
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    /// <summary>
    /// Filtered rows bound to the results list. They are rebuilt from _allTests by ApplyFilter.
    /// </summary>
    private readonly ObservableCollection<TestRow> _tests = [];
    /// <summary>
    /// Every row from the last test run, in display order, whatever the filter.
    /// </summary>
    private readonly List<TestRow> _allTests = [];
    private readonly CheckBox _failedOnly;
    private readonly TextBlock _empty;
    private readonly ObservableCollection<CoverageRow> _coverage = [];
    private readonly TextBlock _summary;
    private readonly ProgressRing _busy;
    private readonly OutputView _log = new();
    private readonly Pivot _pivot;
    private readonly InfoBar _missing;

    public TestsPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;

        var results = new ListView
        {
            ItemsSource = _tests,
            ItemTemplate = Templates.Get("TestRowTemplate"),
            IsItemClickEnabled = true,
            SelectionMode = ListViewSelectionMode.Single,
        };
        results.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        // Containers are recycled, so the accessible name is set again for each item a container
        // shows. Containers going back to the recycle queue are skipped.
        results.ContainerContentChanging += (_, args) =>
        {
            if (!args.InRecycleQueue && args.Item is TestRow row)
                AutomationProperties.SetName(args.ItemContainer, row.AccessibleName);
        };
        results.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is TestRow row) _ = OpenResultAsync(row.Result);
        };

        var coverageList = new ListView
        {
            ItemsSource = _coverage,
            ItemTemplate = Templates.Get("CoverageRowTemplate"),
            IsItemClickEnabled = true,
            SelectionMode = ListViewSelectionMode.None,
        };
        coverageList.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is CoverageRow row)
                _ = _model.OpenFileAsync(row.File, row.MissingLines.FirstOrDefault(1));
        };

        _log.LocationActivated += (file, line) => _model.OpenFileAsync(file, line);
        _failedOnly = new CheckBox { Content = AppText.T("Failed only") };
        _empty = new TextBlock { Text = AppText.T("No failed tests."), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Both events refilter, so toggling the checkbox or calling SetFailedOnly updates the list
        // without rerunning tests.
        _failedOnly.Checked += (_, _) => ApplyFilter();
        _failedOnly.Unchecked += (_, _) => ApplyFilter();

        // The empty-state text sits in the same grid cell on top of the list and is shown only by
        // ApplyFilter.
        var resultsGrid = new Grid();
        resultsGrid.Children.Add(results);
        resultsGrid.Children.Add(_empty);
        _pivot = new Pivot();
        _pivot.Items.Add(new PivotItem
        {
            Header = Small(AppText.T("Results")),
            Content = resultsGrid,
            Margin = new Thickness(0),
        });
        _pivot.Items.Add(new PivotItem
        {
            Header = Small(AppText.T("Coverage")),
            Content = coverageList,
            Margin = new Thickness(0),
        });
        _pivot.Items.Add(new PivotItem
        {
            Header = Small(AppText.T("Output")),
            Content = _log,
            Margin = new Thickness(0),
        });

        _summary = Ui.Caption(AppText.T("Run the tests to see results."));
        _summary.VerticalAlignment = VerticalAlignment.Center;
        _busy = new ProgressRing { Width = 16, Height = 16 };

        var toolBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Thickness(6, 4, 6, 0),
        };
        toolBar.Children.Add(Ui.TextButton(AppText.T("Run Tests"), (_, _) => RunTestsAsync(), "\uE768", primary: true));
        toolBar.Children.Add(Ui.TextButton(AppText.T("Run Failed"), (_, _) => RunFailedAsync()));
        toolBar.Children.Add(Ui.TextButton(AppText.T("Coverage"), (_, _) => RunCoverageAsync(), "\uE9D2"));
        toolBar.Children.Add(_failedOnly);
        toolBar.Children.Add(_busy);
        toolBar.Children.Add(_summary);

        var root = new Grid();
        // Row 0 holds the toolbar, row 1 the missing-tool info bar, and row 2 the pivot, which
        // takes the remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(toolBar);
        _missing = new InfoBar { IsOpen = false, Severity = InfoBarSeverity.Warning, IsClosable = true, Margin = new Thickness(8, 4, 8, 0) };
        Grid.SetRow(_missing, 1);
        root.Children.Add(_missing);
        Grid.SetRow(_pivot, 2);
        root.Children.Add(_pivot);
        Content = root;
    }

    private static TextBlock Small(string text) => new() { Text = text, FontSize = 13 };

    /// <summary>Runs pytest in the current project, optionally with a --lf preset or a directory/file scope.</summary>
    public Task RunTestsAsync(string? target = null) => StartOperationAsync(token => RunTestsCoreAsync(target, token));

    private async Task RunTestsCoreAsync(string? target, CancellationToken token)
    {
        // Returns without doing anything when there is no project folder. The finally block in
        // ExecuteOperationAsync still clears the busy ring.
        if (!_model.EnsureProjectFolder()) return;
        if (AppServices.Settings.Current.AutoSave) await _model.SaveAllAsync();
        // If CloseAsync was called during the save, the tool is never started. The exception is
        // caught in ExecuteOperationAsync.
        token.ThrowIfCancellationRequested();
        _model.RefreshInterpreter();
        Begin(AppText.T("Running tests…"));
        var outcome = await _model.Tools.PytestAsync(target, token);
        End(outcome);
        if (outcome.Tests is { } tests)
        {
            _allTests.Clear();
            // OrderBy is stable, so failed and errored tests come first, then passed and other
            // outcomes, then skipped, each group keeping pytest's order.
            foreach (var test in tests.Cases.OrderBy(c => c.Outcome switch { TestOutcome.Failed or TestOutcome.Error => 0, TestOutcome.Skipped => 2, _ => 1 }))
                _allTests.Add(new TestRow(test, test.File is { } file ? ProjectPaths.Relative(file, _model.Project.Root) ?? file : null));
            ApplyFilter();
            AutomationProperties.SetName(_summary, AppText.F($"{tests.Cases.Count} tests, {tests.Passed} passed, {tests.Failed} failed"));
            // With zero cases there is nothing to list, so the Output tab with the raw log is
            // shown. Otherwise the Results tab is shown.
            _pivot.SelectedIndex = tests.Cases.Count == 0 ? 2 : 0;
            // Only failures with a known file can become markers. A missing line defaults to 1 and
            // the column is always 1.
            var failures = tests.Cases.Where(c => (c.Outcome is TestOutcome.Failed or TestOutcome.Error) && c.File is not null).ToList();
            _model.SetDiagnostics("pytest", failures.Select(f => new Diagnostic(f.File!, f.Line ?? 1, 1, DiagnosticSeverity.Error, $"{f.DisplayName} failed: {f.Message}", "pytest")));
        }
    }

    private void ApplyFilter()
    {
        _tests.Clear();
        // IsChecked is nullable and null counts as unchecked. When unchecked every row passes;
        // when checked only Failed and Error rows pass.
        foreach (var test in _allTests.Where(row => !(_failedOnly.IsChecked ?? false) || row.Result.Outcome is TestOutcome.Failed or TestOutcome.Error))
            _tests.Add(test);
        // The "No failed tests." text appears only while the filter is on and nothing matched. An
        // unfiltered empty run leaves it hidden.
        _empty.Visibility = (_failedOnly.IsChecked ?? false) && _tests.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Reruns only the failing tests using pytest's cached results.</summary>
    private Task RunFailedAsync() => _allTests.Any(t => t.Result.Outcome is TestOutcome.Failed or TestOutcome.Error) ? RunTestsAsync("--lf") : RunTestsAsync();

    /// <summary>Runs pytest under coverage and shows the per-file summary.</summary>
    public Task RunCoverageAsync() => StartOperationAsync(RunCoverageCoreAsync);

    private async Task RunCoverageCoreAsync(CancellationToken token)
    {
        if (!_model.EnsureProjectFolder()) return;
        if (AppServices.Settings.Current.AutoSave) await _model.SaveAllAsync();
        token.ThrowIfCancellationRequested();
        _model.RefreshInterpreter();
        Begin(AppText.T("Measuring coverage…"));
        var outcome = await _model.Tools.CoverageAsync(token);
        End(outcome);
        // Cleared before the report is checked, so a run without a report leaves the Coverage tab
        // empty.
        _coverage.Clear();
        if (outcome.Coverage is { } report)
        {
            foreach (var file in report.Files)
                _coverage.Add(new CoverageRow(ProjectPaths.Relative(file.File, _model.Project.Root) ?? file.File, file.Percent, file.Missing, file.File, file.MissingLines));
            // Switches to the Coverage tab only when a report was produced.
            _pivot.SelectedIndex = 1;
        }
    }

    private Task StartOperationAsync(Func<CancellationToken, Task> operation)
    {
        if (_closing) return Task.CompletedTask;
        // A running operation is returned as is, so a second request is dropped even if it asked
        // for a different target, such as --lf.
        if (_runTask is { IsCompleted: false }) return _runTask;

        // The previous source is disposed here because its task has already completed.
        _run?.Dispose();
        _run = new CancellationTokenSource();
        _runTask = ExecuteOperationAsync(operation, _run.Token);
        return _runTask;
    }

    private async Task ExecuteOperationAsync(Func<CancellationToken, Task> operation, CancellationToken token)
    {
        // Only cancellations from this run's own token are caught and shown as stopped. Other
        // exceptions propagate. The finally block clears the busy ring when End was not reached.
        try { await operation(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { _summary.Text = AppText.T("Test run stopped."); }
        finally { _busy.IsActive = false; }
    }

    /// <summary>Stops an active test run and waits for its cancellation path to finish before close discards the panel.</summary>
    public Task CloseAsync()
    {
        _closing = true;
        _run?.Cancel();
        // Returns the run task so the caller can await the cancellation path. It returns a
        // completed task when nothing has run, and the first result is cached for repeated calls.
        return _closeTask ??= _runTask ?? Task.CompletedTask;
    }

    public void Dispose()
    {
        _closing = true;
        // Cancels the run without awaiting it. Setting _closing first blocks any later start.
        _run?.Cancel();
    }

    private void Begin(string message)
    {
        _window.ShowDock("tests", false);
        _busy.IsActive = true;
        _summary.Text = message;
        // The log is cleared for each run, so the Output tab shows only the latest command.
        _log.Clear();
    }

    private void End(ToolOutcome outcome)
    {
        _busy.IsActive = false;
        _summary.Text = outcome.Summary;
        // The command line is echoed only when the tool reported one.
        if (outcome.CommandLine.Length > 0) _log.AppendLine("▶ " + outcome.CommandLine);
        _log.Append(outcome.Process.CombinedOutput);
        // Closed on every run so that a stale missing-tool warning disappears once the tool is
        // found.
        _missing.IsOpen = false;
        if (outcome.Unavailable is { } unavailable)
        {
            // Shows the Output tab. The retry offered in the info bar starts a full test run, even
            // after a coverage request.
            _pivot.SelectedIndex = 2;
            MissingTool.Offer(_missing, unavailable, _window, () => RunTestsAsync());
        }
    }

    /// <summary>Opens the source of a test result, on its reported line when known.</summary>
    private Task OpenResultAsync(TestCaseResult result) => result.File is { } file ? _model.OpenFileAsync(file, result.Line ?? 1) : Task.CompletedTask;

    /// <summary>Opens the source file of the test at the given index.</summary>
    public Task OpenTestAsync(int index) => OpenResultAsync(_tests[index].Result);

    /// <summary>Toggles the "failed only" filter.</summary>
    public void SetFailedOnly(bool enabled) => _failedOnly.IsChecked = enabled;

    /// <summary>Snapshot of the test panel state.</summary>
    public object TestState => new
    {
        Summary = _summary.Text,
        SummaryName = AutomationProperties.GetName(_summary),
        FailedOnly = _failedOnly.IsChecked ?? false,
        Empty = _empty.Visibility == Visibility.Visible,
        Rows = _tests.Select(row => new { row.Result.FullName, row.Name, row.Result.File, Line = row.Result.Line, Outcome = row.Result.Outcome.ToString() }),
    };

    /// <summary>Visible test and coverage text.</summary>
    public string SummaryText => _summary.Text + "\n" + string.Join("\n", _tests.Select(t => t.Result.Outcome + " " + t.Name)) + "\n" + string.Join("\n", _coverage.Select(c => c.RelativePath + " " + c.PercentText));
}
