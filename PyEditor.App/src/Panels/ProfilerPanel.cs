/*
 * Runs a Python profile of either the selected run configuration's script or the active Python
 * editor, then shows the result as a sortable function list on one pivot tab and the process
 * output on another. ProfileAsync does the run and stores the ProfileReport in _report. Apply
 * rebuilds the visible rows from that stored report, so changing the sort order or the
 * project-only switch re-filters without profiling again. Clicking a row, or a location in the
 * output, opens that file through the workspace model.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Controls;
using PyEditor.App.Views;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace PyEditor.App.Panels;

/// <summary>The profiler tool window: a cProfile report for the run configuration, as a sortable,
/// clickable function list.</summary>
public sealed class ProfilerPanel : UserControl
{
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    /// <summary>
    /// Bound as the list's ItemsSource; Apply clears and refills it, so the list always shows
    /// exactly what Apply last produced.
    /// </summary>
    private readonly ObservableCollection<ProfileRow> _rows = new();
    /// <summary>
    /// Item order matters: Apply maps index 1 to own time, 2 to calls and 3 to name, and any other
    /// index, including 0, to cumulative time.
    /// </summary>
    private readonly ComboBox _sort;
    private readonly ToggleSwitch _projectOnly;
    private readonly TextBlock _summary;
    private readonly ProgressRing _busy;
    private readonly OutputView _output = new();
    private readonly Pivot _pivot = new();
    /// <summary>
    /// Null until a run returns a report; while it is null, Apply leaves the list empty.
    /// </summary>
    private ProfileReport? _report;

    public ProfilerPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;
        _sort = new ComboBox
        {
            Items = { AppText.T("Cumulative time"), AppText.T("Own time"), AppText.T("Calls"), AppText.T("Name") },
            SelectedIndex = 0, FontSize = 12, MinWidth = 150,
        };
        // Both states show the same label, so only the switch position tells whether the filter is
        // on.
        _projectOnly = new ToggleSwitch
        {
            OnContent = AppText.T("Project code only"), OffContent = AppText.T("Project code only"),
            IsOn = true, MinWidth = 0,
        };
        _summary = Ui.Caption(AppText.T("Profile a script to see which functions take the time. Python cProfile; your project is not modified."));
        _busy = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };

        var list = new ListView
        {
            ItemsSource = _rows,
            ItemTemplate = Templates.Get("ProfileRowTemplate"),
            IsItemClickEnabled = true,
            SelectionMode = ListViewSelectionMode.Single,
        };
        list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is ProfileRow { Entry: { } entry } && !entry.IsBuiltin && File.Exists(entry.File))
                _ = _model.OpenFileAsync(entry.File, Math.Max(entry.Line, 1));
        };
        list.Header = HeaderRow();
        _output.LocationActivated += (file, line) =>
            _ = _model.OpenFileAsync(file, line);
        _sort.SelectionChanged += (_, _) => Apply();
        _projectOnly.Toggled += (_, _) => Apply();
        _pivot.Items.Add(new PivotItem
        {
            Header = new TextBlock { Text = AppText.T("Report"), FontSize = 13 },
            Content = list, Margin = new Thickness(0),
        });
        _pivot.Items.Add(new PivotItem
        {
            Header = new TextBlock { Text = AppText.T("Output"), FontSize = 13 },
            Content = _output, Margin = new Thickness(0),
        });
        _summary.VerticalAlignment = VerticalAlignment.Center;
        _summary.TextWrapping = TextWrapping.Wrap;
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Padding = new Thickness(6, 4, 6, 0),
            Children =
            {
                Ui.TextButton(AppText.T("Profile"), (_, _) => _ = ProfileAsync(), "\uE9D2", true),
                _sort, _projectOnly, _busy, _summary,
            },
        };
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children =
            {
                new ScrollViewer
                {
                    Content = bar, HorizontalScrollMode = ScrollMode.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollMode = ScrollMode.Disabled,
                },
                _pivot,
            },
        };
        // The toolbar's ScrollViewer keeps the default row 0, and the pivot fills the star-sized
        // row 1.
        Grid.SetRow(_pivot, 1);
    }

    /// <summary>
    /// Builds five header columns: a star-sized Function column, then fixed widths of 80, 80, 90
    /// and 90. Cell i is placed in column i.
    /// </summary>
    static Grid HeaderRow()
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(16, 2, 16, 2) };
        foreach (var w in new[] { new GridLength(1, GridUnitType.Star), new GridLength(80), new GridLength(80), new GridLength(90), new GridLength(90) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        var cells = new[]
        {
            Section(AppText.T("Function"), HorizontalAlignment.Left),
            Section(AppText.T("Share"), HorizontalAlignment.Right),
            Section(AppText.T("Calls"), HorizontalAlignment.Right),
            Section(AppText.T("Own"), HorizontalAlignment.Right),
            Section(AppText.T("Cumulative"), HorizontalAlignment.Right),
        };
        for (var i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    /// <summary>
    /// Joins the current summary line with up to the first ten rows in their displayed order, one
    /// line per function.
    /// </summary>
    public string SummaryText =>
        _summary.Text + "\n" + string.Join("\n", _rows.Take(10).Select(r =>
            $"{r.Function} {r.Location} calls={r.Calls} cumulative={r.CumulativeTime}"));

    /// <summary>
    /// Shows the dock, optionally saves all files, and re-resolves the interpreter before deciding
    /// what to profile, so the run uses saved sources and the current interpreter.
    /// </summary>
    public async Task ProfileAsync()
    {
        _window.ShowDock("profiler");
        if (AppServices.Settings.Current.AutoSave) await _model.SaveAllAsync();
        _model.RefreshInterpreter();
        var resolution = _model.Interpreter;
        if (!resolution.IsAvailable)
        {
            _summary.Text = resolution.Problem ?? AppText.T("No Python interpreter is available.");
            return;
        }
        var configuration = _model.Project.SelectedRunConfiguration;
        // A saved configuration is used when it is not current-editor and names a script or a
        // module; a module-only configuration yields its possibly null ScriptPath. Otherwise the
        // selected document is used if it is Python. A null result stops the run with a hint.
        string? script = !configuration.IsCurrentEditor
            && (!string.IsNullOrWhiteSpace(configuration.ScriptPath) || !string.IsNullOrWhiteSpace(configuration.ModuleName))
            ? configuration.ScriptPath
            : _model.Selected is { IsPython: true } d ? d.Path : null;
        if (script is null)
        {
            _summary.Text = configuration.ModuleName is null
                ? AppText.T("Open a Python file to profile it.")
                : AppText.T("Profile a script configuration or open the Python file to profile.");
            return;
        }

        // Current-editor runs always use the project root and no arguments; other runs use the
        // configured directory, falling back to the root.
        var workingDirectory = configuration.IsCurrentEditor
            ? _model.Project.Root : configuration.WorkingDirectoryPath ?? _model.Project.Root;
        var arguments = configuration.IsCurrentEditor ? new List<string>() : configuration.Arguments;
        _busy.IsActive = true;
        _busy.Visibility = Visibility.Visible;
        _summary.Text = AppText.F($"Profiling {Path.GetFileName(script)}…");
        // The old rows and output are cleared before the run, so a failure leaves both views
        // showing only the new outcome.
        _rows.Clear();
        _output.Clear();
        try
        {
            // The profiler call is moved off the UI thread and passed a default cancellation
            // token, so it cannot be cancelled from this panel.
            _report = await Task.Run(() =>
                Profiler.RunAsync(
                    resolution.Executable, script, arguments, workingDirectory,
                    _model.Project.Root, default,
                    configuration.EnvironmentVariables));
            _output.Append(_report.Output);
            Apply();
            // A non-zero exit code is added to the summary, for example " · exited with code 1",
            // and the Output tab is brought forward so the error is visible.
            var exitNote = _report.ExitCode == 0 ? "" : AppText.F($" · exited with code {_report.ExitCode}");
            _summary.Text = AppText.F($"{Path.GetFileName(script)}: {_report.TotalCalls:N0} calls in {_report.Duration:0.000} s{exitNote}");
            if (_report.ExitCode != 0) _pivot.SelectedIndex = 1;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught here; its message goes to the Output tab.
            // Any other exception propagates after the finally block hides the progress ring.
            _output.Append(ex.Message);
            _summary.Text = AppText.T("The profiler did not return a report.");
            _pivot.SelectedIndex = 1;
        }
        finally
        {
            // Runs on success and on failure, so the progress ring never stays visible after a
            // run.
            _busy.IsActive = false;
            _busy.Visibility = Visibility.Collapsed;
        }
    }

    private void Apply()
    {
        _rows.Clear();
        if (_report is null) return;
        IEnumerable<ProfileEntry> entries = _report.Entries;
        // The project-only filter keeps entries that are not builtin, whose file is inside the
        // project root, and whose path does not contain a .venv directory segment, matched
        // case-insensitively.
        if (_projectOnly.IsOn)
            entries = entries.Where(e => !e.IsBuiltin && ProjectPaths.IsInside(e.File, _model.Project.Root)
                && !e.File.Contains(Path.DirectorySeparatorChar + ".venv" + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase));
        entries = _sort.SelectedIndex switch
        {
            1 => entries.OrderByDescending(e => e.TotalTime),
            2 => entries.OrderByDescending(e => e.Calls),
            3 => entries.OrderBy(e => e.Function, StringComparer.OrdinalIgnoreCase),
            _ => entries.OrderByDescending(e => e.CumulativeTime),
        };
        // At most 500 rows are shown after sorting. Each row also receives the report's total
        // Duration.
        foreach (var entry in entries.Take(500))
            _rows.Add(new ProfileRow(entry, _report.Duration));
    }

    /// <summary>
    /// Produces the upper-cased header labels, styled with the PySectionLabel application resource
    /// and right-aligned unless another alignment is passed.
    /// </summary>
    internal static TextBlock Section(string text, HorizontalAlignment alignment = HorizontalAlignment.Right) => new()
    {
        Text = text.ToUpperInvariant(),
        Style = (Style)Application.Current.Resources["PySectionLabel"],
        HorizontalAlignment = alignment,
    };
}
