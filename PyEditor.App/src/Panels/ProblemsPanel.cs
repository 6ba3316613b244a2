using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using System.Collections.ObjectModel;
using Windows.System;

namespace PyEditor.App.Panels;

/// <summary>The Problems dock: diagnostics from Python's compile check, Ruff,
/// mypy and Pyright, with check / fix buttons. Tools that are missing can be
/// installed from here.</summary>
public sealed class ProblemsPanel : UserControl
{
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    private readonly ObservableCollection<ProblemRow> _rows = new();
    private readonly ComboBox _filter;
    private readonly TextBlock _summary;
    private readonly ProgressRing _busy;

    public ProblemsPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;

        _filter = new ComboBox();
        _filter.Items.Add(AppText.T("All"));
        _filter.Items.Add(AppText.T("Errors"));
        _filter.Items.Add(AppText.T("Warnings"));
        _filter.Items.Add(AppText.T("Current File"));
        _filter.SelectedIndex = 0;
        _filter.FontSize = 12;
        _filter.MinWidth = 120;
        _summary = Ui.Caption(AppText.T("Run a check to see problems."));
        _busy = new ProgressRing { Width = 16, Height = 16, IsActive = false };

        var list = new ListView { ItemsSource = _rows,
            ItemTemplate = Templates.Get("ProblemRowTemplate"), IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.Single };
        list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is ProblemRow row)
                _ = _model.OpenFileAsync(row.Diagnostic.File, row.Diagnostic.Line, row.Diagnostic.Column);
        };
        list.RightTapped += (_, e) =>
        {
            // A right-click that doesn't land on a row, such as on empty list space, opens no
            // menu.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not ProblemRow row) return;
            var menu = new MenuFlyout();
            var copy = new MenuFlyoutItem { Text = AppText.T("Copy Message") };
            copy.Click += (_, _) => ProjectWindow.CopyText($"{row.Location}: {row.Message} [{row.Source}]");
            menu.Items.Add(copy);
            if (row.Diagnostic.Url is { } url)
            {
                var docs = new MenuFlyoutItem { Text = AppText.T("Open Rule Documentation") };
                docs.Click += (_, _) => _ = Launcher.LaunchUriAsync(new Uri(url));
                menu.Items.Add(docs);
            }
            menu.ShowAt(list, e.GetPosition(list));
        };
        _filter.SelectionChanged += (_, _) => Refresh();

        _summary.VerticalAlignment = VerticalAlignment.Center;
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(6, 4, 6, 4),
            Children =
            {
                Ui.TextButton(AppText.T("Check All"), (_, _) => RunAllChecksAsync(), "\uE9D5", primary: true),
                Ui.TextButton(AppText.T("Syntax"), (_, _) => RunAsync("compile")),
                Ui.TextButton("Ruff", (_, _) => RunAsync("ruff")),
                Ui.TextButton("mypy", (_, _) => RunAsync("mypy")),
                Ui.TextButton("Pyright", (_, _) => RunAsync("analyze")),
                Ui.TextButton(AppText.T("Fix All"), (_, _) => FixAllAsync(), "\uE90F"),
                _filter,
                Ui.IconButton("\uE894", AppText.T("Clear"), (_, _) => _model.ClearDiagnostics()),
                _busy, _summary,
            },
        };
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children = { new ScrollViewer { Content = toolbar, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled }, list },
        };
        Grid.SetRow(list, 1);

        // ProblemsChanged may be raised off the UI thread, and _rows is bound to the ListView, so
        // the refresh is then queued on this control's dispatcher. On the UI thread it runs at
        // once, before RunAsync writes the tool's own summary.
        _model.ProblemsChanged += () => { if (DispatcherQueue.HasThreadAccess) Refresh(); else DispatcherQueue.TryEnqueue(Refresh); };
        // Only the Current File filter depends on the selected file, so a selection change
        // refreshes the list only while that filter (index 3) is chosen.
        _model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(WorkspaceModel.Selected) && _filter.SelectedIndex == 3) Refresh(); };
        Refresh();
    }

    /// <summary>Renders the current diagnostics through the selected filter.</summary>
    private void Refresh()
    {
        // The indices follow the order the items were added to _filter: 0 All, 1 Errors, 2
        // Warnings, 3 Current File. Reordering those items needs this switch changed too.
        var shown = _filter.SelectedIndex switch
        {
            1 => _model.Problems.Where(p => p.Severity == DiagnosticSeverity.Error),
            2 => _model.Problems.Where(p => p.Severity == DiagnosticSeverity.Warning),
            3 => _model.Problems.Where(p => _model.Selected is not null
                && ProjectPaths.PathsEqual(p.File, _model.Selected.Path)),
            _ => _model.Problems.AsEnumerable(),
        };
        // The counts below use the full problem list, so a capped or filtered list still reports
        // every error and warning.
        _rows.Clear();
        // Cap the listed rows — a broken build can produce thousands, and the count is what matters.
        foreach (var d in shown.Take(5000))
            _rows.Add(new ProblemRow(d, ProjectPaths.Relative(d.File, _model.Project.Root) ?? d.File));
        // While a check runs, the summary shows "Running…". A refresh caused by SetDiagnostics
        // must not overwrite it before RunAsync writes the tool's own summary.
        if (!_busy.IsActive)
        {
            var problems = _model.Problems;
            _summary.Text = problems.Count == 0 ? AppText.T("No problems")
                : AppText.F($"{problems.Count(p => p.Severity == DiagnosticSeverity.Error)} errors, {problems.Count(p => p.Severity == DiagnosticSeverity.Warning)} warnings");
        }
    }

    /// <summary>Runs the compile check, Ruff and Pyright in turn.</summary>
    public async Task RunAllChecksAsync()
    {
        // mypy is not part of Check All. It runs only from its own button.
        foreach (var task in new[] { "compile", "ruff", "analyze" })
            await RunAsync(task); // sequential: each replaces this tool's list
    }

    /// <summary>Runs one check, bringing the Problems dock to the front. A
    /// missing tool the panel can install is offered here rather than left to
    /// read as a parse error.</summary>
    public async Task RunAsync(string task)
    {
        // A check runs on the saved text; an unsaved buffer would report on a previous version.
        if (AppServices.Settings.Current.AutoSave) await _model.SaveAllAsync();
        _model.RefreshInterpreter();                // check the current interpreter, not the startup one
        var tools = _model.Tools;
        _window.ShowDock("problems", false);
        _busy.IsActive = true;
        _summary.Text = AppText.F($"Running {TaskName(task)}…");
        try
        {
            ToolOutcome outcome = task switch
            {
                "compile" => await tools.SyntaxCheckAsync(),
                "ruff" => await tools.RuffCheckAsync(fix: false),
                "mypy" => await tools.MypyAsync(),
                _ => await tools.PyrightAsync(),
            };
            // The ring is stopped before the install dialog so it doesn't spin while waiting on
            // the user. The finally block still clears it on every other path.
            _busy.IsActive = false;
            if (outcome.Unavailable is { } why)
            {
                _summary.Text = $"{TaskName(task)}: {why}";
                if (MissingTool.PackageFrom(why) is { } package
                    && await Dialogs.ConfirmAsync(XamlRoot, AppText.F($"Install {package}?"), why, AppText.F($"Install {package}")))
                {
                    await _window.Panel<PackagesPanel>("packages").InstallAsync(package, upgrade: false);
                    // This repeats the whole check, including the save and the interpreter
                    // refresh. If the tool is still reported unavailable, the install is offered
                    // again.
                    await RunAsync(task);            // the tool now reports on the code
                }
                return;
            }
            // Diagnostics are grouped under the tool's title. FixAllAsync passes "Ruff", which
            // equals TaskName("ruff"), so both replace the same list rather than adding a second
            // copy.
            _model.SetDiagnostics(TaskName(task), outcome.Diagnostics);
            // The exit code and summary are stored per task and saved with the project. A rerun of
            // the same task replaces its record.
            _model.Project.State.TaskResults[task] = new ToolTaskRecord(task, outcome.Process.ExitCode,
                DateTimeOffset.Now, outcome.Summary);
            _model.Project.Save();
            _summary.Text = $"{TaskName(task)}: {outcome.Summary}";
        }
        finally
        {
            _busy.IsActive = false;
        }
    }

    /// <summary>Applies Ruff's safe fixes, saving the files it rewrote.</summary>
    public async Task FixAllAsync()
    {
        // Ruff rewrites the files on disk, so unsaved buffers are saved first. If saving fails,
        // nothing is fixed, because the editor would otherwise hold text that disagrees with the
        // rewritten files.
        if (!await _model.SaveAllAsync()) return;
        ToolOutcome outcome = await _model.Tools.RuffCheckAsync(fix: true);
        // An unavailable Ruff leaves the existing diagnostics untouched, and no install is offered
        // from here.
        if (outcome.Unavailable is { } why) { _summary.Text = why; return; }
        _model.SetDiagnostics("Ruff", outcome.Diagnostics);
        _summary.Text = AppText.F($"Applied Ruff's safe fixes. {outcome.Diagnostics.Count} problems remain.");
    }

    /// <summary>A task's title for the dock.</summary>
    private static string TaskName(string task) => task switch
    {
        "compile" => "Python",
        "ruff" => "Ruff",
        "mypy" => "mypy",
        _ => "Pyright",
    };

    /// <summary>The current summary line.</summary>
    public string SummaryText => _summary.Text;
}
