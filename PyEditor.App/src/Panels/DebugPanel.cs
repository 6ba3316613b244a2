/*
 * Runs a Python program under a debugpy adapter and shows its stack frames, scoped variables and
 * output in three panes below a toolbar. Toolbar clicks and shortcuts go through StartAsync to
 * StartCoreAsync, which picks the program or module, finds an adapter command, launches a
 * DebugSession and subscribes to its events. Stopped and StateChanged events are queued on the UI
 * dispatcher: a stop rebuilds the frame list and selects a frame, and selecting a frame loads its
 * scopes and variables. The shared state is _session (null when nothing is attached), _startTask
 * (one launch at a time) and _launchCancellation (cancelled by StopAsync before it awaits the
 * launch). Closing sets _closing first, so a launch that finishes afterwards throws away the
 * session it created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Debugging;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Python;
using PyEditor.Core.Projects;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using Windows.System;

namespace PyEditor.App.Panels;

/// <summary>
/// The Debug dock. F6 starts the selected run configuration (or the active
/// Python file) under debugpy and shows the call stack, the locals of the
/// selected frame, and the adapter's output.
/// Breakpoints live on the documents themselves (gutter dots, F9) and are sent
/// to the adapter when the program runs.
/// </summary>
public sealed class DebugPanel : UserControl, IDisposable
{
    /// <summary>
    /// Used to show the dock, bring the window forward, refresh debugger command state and drive
    /// the running indicator.
    /// </summary>
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    private readonly Button _runToCursor;
    /// <summary>
    /// Replaced on each new launch; StopAsync cancels it so that a launch still in progress gives
    /// up.
    /// </summary>
    private CancellationTokenSource? _launchCancellation;
    private readonly ObservableCollection<FrameRow> _frames = new();
    /// <summary>
    /// A flat list where Depth gives the nesting: a row's children follow it directly with a
    /// greater Depth, and ToggleVariableAsync relies on that order to collapse a subtree.
    /// </summary>
    private readonly ObservableCollection<VariableRow> _variables = new();
    private readonly ListView _frameList;
    private readonly OutputView _console = new();
    private readonly TextBox _evaluate = new LiteralTextBox
    {
        PlaceholderText = AppText.T("Evaluate an expression in the selected frame and press Enter"),
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        FontSize = 12,
    };
    private readonly TextBlock _state = Ui.Caption(AppText.T("Not running. Set breakpoints with F9 or the gutter, then press F6."));
    private DebugSession? _session;
    /// <summary>
    /// The frame that console expressions are evaluated in; it stays null until a frame is
    /// selected, and then null is passed to EvaluateAsync.
    /// </summary>
    private int? _frameId;
    /// <summary>
    /// Set by CloseAsync and never cleared; it blocks new launches and makes a launch that
    /// completes later dispose its session.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Kept so that a second start request during a launch returns the same task instead of
    /// launching again.
    /// </summary>
    private Task? _startTask;
    /// <summary>
    /// Cached by CloseAsync so that repeated Close or Dispose calls share one StopAsync.
    /// </summary>
    private Task? _closeTask;

    public DebugPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;
        _frameList = new ListView
        {
            ItemsSource = _frames,
            ItemTemplate = Templates.Get("FrameRowTemplate"),
            SelectionMode = ListViewSelectionMode.Single,
            IsItemClickEnabled = true,
        };
        _frameList.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        _frameList.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is FrameRow frame)
                _ = SelectFrameAsync(frame);
        };
        var variableList = new ListView
        {
            ItemsSource = _variables,
            ItemTemplate = Templates.Get("VariableRowTemplate"),
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
        };
        variableList.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        variableList.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is VariableRow row)
                _ = ToggleVariableAsync(row);
        };
        // Activating a file location in the output opens that file at the reported line, column 1.
        _console.LocationActivated += (file, line) => _ = _model.OpenFileAsync(file, line, 1);
        // Enter evaluates the trimmed text in the selected frame. The box is cleared before the
        // await, and adapter, I/O and disposed-session failures are written to the console under
        // the echoed expression.
        _evaluate.KeyDown += async (_, e) =>
        {
            if (e.Key == VirtualKey.Enter && _session is not null && _evaluate.Text.Trim().Length > 0)
            {
                var expression = _evaluate.Text.Trim();
                _evaluate.Text = "";
                try { _console.AppendLine(">>> " + expression + "\n" + await _session.EvaluateAsync(expression, _frameId)); }
                catch (Exception ex) when (ex is DapException or IOException or ObjectDisposedException) { _console.AppendLine(">>> " + expression + "\n" + ex.Message); }
            }
        };
        // Resends the full breakpoint list for the selected document only, and only while a
        // session exists.
        _model.BreakpointsChanged += () =>
        {
            if (_session is null || _model.Selected is not { } document) return;
            _ = _session.SetBreakpointsAsync(document.Path, _model.BreakpointSpecsFor(document.Path));
        };
        // The session is copied into a local so that a stop during the loop cannot turn it null
        // mid-way. Paths are sent one at a time, and the first failure ends the loop and is
        // reported.
        _model.BreakpointPathsChanged += async paths =>
        {
            var session = _session;
            if (session is null) return;
            try
            {
                foreach (var path in paths)
                    await session.SetBreakpointsAsync(path, _model.BreakpointSpecsFor(path));
            }
            catch (Exception ex) when (ex is DapException or IOException or ObjectDisposedException)
            {
                _console.AppendLine(AppText.T("Could not update moved breakpoints: ") + ex.Message);
            }
        };
        // Starts disabled; OnStateChanged enables it only while the program is paused.
        _runToCursor = Ui.IconButton("\uE768", AppText.T("Run to Cursor (Ctrl+F10)"),
            (_, _) => _ = RunToCursorAsync());
        // Local helper that places an upper-cased section label above a pane's content.
        UIElement Titled(string title, UIElement content) => Ui.Panel(
            new TextBlock { Text = title.ToUpperInvariant(), Style = (Style)Application.Current.Resources["PySectionLabel"],
                Margin = new(10, 4, 0, 2) },
            content);

        _runToCursor.IsEnabled = false;
        _state.VerticalAlignment = VerticalAlignment.Center;

        // Five columns: call stack, divider, variables, divider, console. The variables and
        // console panes get 1.4 star each against 1 star for the call stack.
        var grid = new Grid { ColumnSpacing = 0 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1.4, GridUnitType.Star) });
        var callStack = Titled(AppText.T("Call Stack"), _frameList);
        var variables = Titled(AppText.T("Variables"), variableList);
        // Output fills the star row and the evaluation box sits in the auto-height row beneath it.
        var console = new Grid();
        console.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        console.RowDefinitions.Add(new() { Height = GridLength.Auto });
        console.Children.Add(_console);
        var evaluateRow = new Border { Padding = new(6, 2, 6, 6), Child = _evaluate };
        Grid.SetRow(evaluateRow, 1);
        console.Children.Add(evaluateRow);
        var debugConsole = Titled(AppText.T("Debug Console"), console);

        grid.Children.Add(callStack);
        AddDivider(grid, 1);
        // Grid.SetColumn takes a FrameworkElement, while Titled is declared to return UIElement.
        // The call stack needs no call because it stays in the default column 0.
        Grid.SetColumn((FrameworkElement)variables, 2);
        grid.Children.Add(variables);
        AddDivider(grid, 3);
        Grid.SetColumn((FrameworkElement)debugConsole, 4);
        grid.Children.Add(debugConsole);

        Content = Ui.Panel(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Padding = new(6, 4, 6, 4),
            Children =
            {
                Tinted(Ui.IconButton("\uEBE8", AppText.T("Start Debugging (F6)"), (_, _) => _ = StartAsync()), "PySuccessBrush"),
                Tinted(Ui.IconButton("\uE768", AppText.T("Continue (F8)"), (_, _) => _ = ContinueAsync()), "PySuccessBrush"),
                _runToCursor,
                Ui.IconButton("\uE7EE", AppText.T("Step Over (F10)"), (_, _) => _ = StepOverAsync()),
                Ui.IconButton("\uE70D", AppText.T("Step Into (F11)"), (_, _) => _ = StepIntoAsync()),
                Ui.IconButton("\uE70E", AppText.T("Step Out (Shift+F11)"), (_, _) => _ = StepOutAsync()),
                Tinted(Ui.IconButton("\uE71A", AppText.T("Stop (Shift+F5)"), (_, _) => _ = StopAsync()), "PyErrorBrush"),
                _state,
            },
        }, grid, null);
    }

    /// <summary>
    /// Assumes the icon button's content is a FontIcon; the cast throws for any other content.
    /// </summary>
    private static Button Tinted(Button button, string brush)
    {
        ((FontIcon)button.Content).Foreground = ThemeService.Brush(brush);
        return button;
    }

    private static void AddDivider(Grid grid, int column)
    {
        var divider = new Border { Width = 1, Background = ThemeService.Brush("PyBorderBrush") };
        Grid.SetColumn(divider, column);
        grid.Children.Add(divider);
    }

    /// <summary>
    /// True for a session in any state except Finished, including Launching.
    /// </summary>
    public bool IsActive => _session is { State: not DebugState.Finished };

    /// <summary>
    /// Start the program under the debugger, or continue a debugged program that's
    /// still active.
    /// </summary>
    public Task StartAsync()
    {
        if (_closing) return Task.CompletedTask;
        // While a launch is in flight, the same task is returned, so pressing F6 repeatedly starts
        // one program.
        if (_startTask is { IsCompleted: false }) return _startTask;
        // With a live session, F6 means continue.
        if (IsActive) return ContinueAsync();
        // The previous source belongs to a start task that has already completed, so disposing it
        // cannot affect a running launch.
        _launchCancellation?.Dispose();
        _launchCancellation = new();
        return _startTask = StartCoreAsync(_launchCancellation.Token);
    }

    private async Task StartCoreAsync(CancellationToken cancellationToken)
    {
        if (!_model.EnsureProjectFolder()) return;
        _window.ShowDock("debug", false);
        if (IsActive) { await ContinueAsync(); return; }

        // Saves first so that the debugged program reads the editors' current contents.
        if (AppServices.Settings.Current.AutoSave) await _model.SaveAllAsync();
        _model.RefreshInterpreter();
        var interpreter = _model.Interpreter;
        if (!interpreter.IsAvailable)
        {
            _state.Text = interpreter.Problem;
            return;
        }
        var configuration = _model.Project.SelectedRunConfiguration;
        // A configuration that is not tied to the current editor and names a script or module uses
        // its ScriptPath, which can be blank when only a module is set. Otherwise the selected
        // document is used if it is Python, or null.
        var program = !configuration.IsCurrentEditor
            && (!string.IsNullOrWhiteSpace(configuration.ScriptPath) || !string.IsNullOrWhiteSpace(configuration.ModuleName))
            ? configuration.ScriptPath
            : (_model.Selected?.IsPython is true ? _model.Selected.Path : null);
        // A module is taken only from a configuration that is not tied to the current editor.
        string? module = configuration.IsCurrentEditor ? null : configuration.ModuleName;
        if (program is null && string.IsNullOrWhiteSpace(module))
        {
            _state.Text = AppText.T("Open a Python file to debug it.");
            return;
        }
        // Awaits a probe of the interpreter's modules, so a stop or close can happen meanwhile;
        // the check below catches that.
        var adapter = await AdapterCommandAsync(interpreter.Executable);
        if (adapter is null)
        {
            _state.Text = AppText.T("debugpy is not available. Install it in the project environment (Packages panel).");
            return;
        }
        if (_closing || cancellationToken.IsCancellationRequested) return;
        // Since IsActive was false, any remaining session has already finished. It is detached
        // before disposal so that other handlers see no session.
        if (_session is { } old)
        {
            _session = null;
            await old.DisposeAsync();
        }
        _console.Clear();
        _frames.Clear();
        _variables.Clear();
        _state.Text = AppText.T("Starting…");
        // Current-editor runs always start in the project root, and configurations fall back to it
        // when they set no working directory.
        var workingDirectory = configuration.IsCurrentEditor
            ? _model.Project.Root
            : configuration.WorkingDirectoryPath ?? _model.Project.Root;
        // Starts from the base project environment, then applies the configuration's variables,
        // which replace base entries with the same key.
        var environment = PythonLaunch.BaseEnvironment(_model.Project.Root,
            ProjectDiscovery.SourcePath(_model.Project.Root));
        foreach (var item in configuration.EnvironmentVariables)
            environment[item.Key] = item.Value;
        try
        {
            // Every document's breakpoints are sent at launch. Current-editor runs get an empty
            // argument list.
            var session = await DebugSession.LaunchAsync(adapter, interpreter.Executable, program,
                configuration.IsCurrentEditor ? new List<string>() : configuration.Arguments,
                workingDirectory,
                environment, _model.AllBreakpoints(), false, cancellationToken: cancellationToken,
                module: module);
            // A stop or close arrived during the launch; StopAsync found no session to dispose, so
            // this session is disposed here instead of being stored.
            if (_closing || cancellationToken.IsCancellationRequested)
            {
                await session.DisposeAsync();
                return;
            }
            session.Output += (text, _) => _console.Append(text);
            // Stops and state changes are queued on the dispatcher because they touch UI-bound
            // collections and controls.
            session.Stopped += stop => DispatcherQueue.TryEnqueue(() => _ = OnStoppedAsync(stop));
            session.StateChanged += state => DispatcherQueue.TryEnqueue(() => OnStateChanged(state));
            session.Exited += code => _console.AppendLine(AppText.F($"\nProcess exited with code {code}"));
            _session = session;
            // The session may have changed state before these handlers were attached, so its
            // current state is applied directly.
            OnStateChanged(session.State);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            OnStateChanged(DebugState.Finished);
        }
        // Startup can fail while spawning the adapter, listening before the
        // adapter connects, reading the handshake, or waiting for its ready
        // response — not only while running the program.
        catch (Exception ex) when (ex is DapException or TimeoutException or IOException or System.ComponentModel.Win32Exception)
        {
            _state.Text = AppText.T("The debugger did not start: ") + ex.Message;
            Log.Error("Debug launch failed", ex);
        }
    }

    private static async Task<ProcessCommand?> AdapterCommandAsync(string interpreter)
    {
        // Prefers debugpy installed in the project interpreter and runs its adapter with the base
        // environment and no project paths.
        if (await EnvironmentProbe.HasModuleAsync(interpreter, "debugpy"))
            return new ProcessCommand(interpreter, ["-m", "debugpy.adapter"])
            {
                Environment = PythonLaunch.BaseEnvironment(null, null),
            };
        // The bundled toolchain ships debugpy, and debugpy's code doesn't depend on
        // which Python imports it — so the bundled installation debugs a project
        // that never installed debugpy itself.
        var toolchain = AppServices.Toolchain;
        // Otherwise it falls back to the bundled Python with the toolchain's PYTHONPATH, and
        // returns null when neither has debugpy.
        if (toolchain.HasPythonModule("debugpy") && AppServices.Interpreters.BundledPython() is { } bundled)
        {
            var environment = PythonLaunch.BaseEnvironment(null, null);
            environment["PYTHONPATH"] = toolchain.PythonPath;
            return new ProcessCommand(bundled, ["-m", "debugpy.adapter"]) { Environment = environment };
        }
        return null;
    }

    private void OnStateChanged(DebugState state)
    {
        // Launching and any other state not listed fall through to "Starting…".
        _state.Text = state switch
        {
            DebugState.Running => AppText.T("Running…"),
            DebugState.Paused => AppText.T("Paused"),
            DebugState.Finished => AppText.T("Finished"),
            _ => AppText.T("Starting…")
        };
        // The highlighted execution line is cleared in every state except Paused.
        if (state != DebugState.Paused) _ = _model.Editor.SetDebugLineAsync(null);
        if (state == DebugState.Finished)
        {
            _frames.Clear();
            _variables.Clear();
        }
        _runToCursor.IsEnabled = state == DebugState.Paused;
        _window.UpdateDebuggerCommands();
        // Launching, Running and Paused count as running, and only Finished clears the indicator.
        _window.SetRunning(state is DebugState.Launching or DebugState.Running or DebugState.Paused);
    }

    private async Task OnStoppedAsync(DebugStop stop)
    {
        _frames.Clear();
        foreach (var frame in stop.Frames) _frames.Add(new(frame.Id, frame.Name, frame.File, frame.Line));
        // An "exception" stop shows its description, and any other stop shows its reason, for
        // example "Paused (breakpoint)".
        _state.Text = stop.Reason == "exception"
            ? AppText.F($"Exception: {stop.Description}")
            : AppText.F($"Paused ({stop.Reason})");
        // Go straight to where it stopped.
        if (_frames.FirstOrDefault(f => f.File is not null && File.Exists(f.File)) is { } first)
        {
            _frameList.SelectedItem = first;
            await SelectFrameAsync(first);
        }
        _window.BringToFront();
    }

    private async Task SelectFrameAsync(FrameRow frame)
    {
        if (_session is null) return;
        // The frame id is recorded even when its file can't be opened, so evaluation still uses
        // that frame.
        _frameId = frame.Id;
        if (frame.File is not null && File.Exists(frame.File))
        {
            await _model.OpenFileAsync(frame.File, frame.Line, 1);
            await _model.Editor.SetDebugLineAsync(frame.Line);
        }
        _variables.Clear();
        try
        {
            // Scopes marked expensive are skipped. Each other scope becomes an expanded depth-0
            // header followed by its variables at depth 1. Only DapException is caught here.
            foreach (var scope in await _session.ScopesAsync(frame.Id))
            {
                if (scope.Expensive) continue;
                var header = new VariableRow(scope.Name, "", null, scope.VariablesReference, 0)
                {
                    IsExpanded = true,
                };
                _variables.Add(header);
                foreach (var variable in await _session.VariablesAsync(scope.VariablesReference))
                    _variables.Add(new(variable.Name, variable.Value, variable.Type,
                        variable.VariablesReference, 1));
            }
        }
        catch (DapException ex)
        {
            _console.AppendLine(ex.Message);
        }
    }

    private async Task ToggleVariableAsync(VariableRow row)
    {
        // A reference of 0 means the value has no children. Scope headers start expanded, so their
        // first click collapses them.
        if (_session is null || row.Reference == 0) return;
        var index = _variables.IndexOf(row);
        if (row.IsExpanded)
        {
            row.IsExpanded = false;
            // Removes the contiguous deeper rows, which is the whole subtree. Example: a depth-1
            // row at index 3 with depth-2 rows at 4 and 5 and a depth-1 row at 6 loses rows 4 and
            // 5, then stops.
            while (index + 1 < _variables.Count && _variables[index + 1].Depth > row.Depth)
                _variables.RemoveAt(index + 1);
            return;
        }
        row.IsExpanded = true;
        // At most 500 children are shown.
        var children = (await _session.VariablesAsync(row.Reference)).Take(500);
        // Selecting another frame meanwhile refills the list, so the row is looked up again.
        index = _variables.IndexOf(row);
        if (index < 0) return;
        // Each child is inserted at the same position in reverse order, which leaves the children
        // in their original order beneath the row.
        foreach (var child in children.Reverse())
            _variables.Insert(index + 1, new(child.Name, child.Value, child.Type,
                child.VariablesReference, row.Depth + 1));
    }

    public bool IsPaused => _session?.State == DebugState.Paused;

    /// <summary>
    /// Empty when no session is attached.
    /// </summary>
    public IReadOnlyDictionary<string, string> BreakpointResponses =>
        _session?.BreakpointResponses ?? new Dictionary<string, string>();

    /// <summary>
    /// Acts only while paused with a Python document selected. The line defaults to the editor's
    /// caret line.
    /// </summary>
    public Task RunToCursorAsync(int? line = null) => IsPaused && _model.Selected is { IsPython: true } document
        ? _session!.RunToCursorAsync(document.Path, line ?? _model.EditorLine)
        : Task.CompletedTask;
    /// <summary>
    /// With no session, continuing starts one. StartAsync calls back here only when a session is
    /// active, so the two never loop.
    /// </summary>
    public Task ContinueAsync() => _session?.ContinueAsync() ?? StartAsync();
    public Task StepOverAsync() => _session?.StepOverAsync() ?? Task.CompletedTask;
    public Task StepIntoAsync() => _session?.StepIntoAsync() ?? Task.CompletedTask;
    public Task StepOutAsync() => _session?.StepOutAsync() ?? Task.CompletedTask;

    public async Task StopAsync()
    {
        // Cancels first, then waits for the launch, so a launch that completes late disposes its
        // own session before _session is checked.
        _launchCancellation?.Cancel();
        if (_startTask is { IsCompleted: false } running)
            await running;
        if (_session is null) return;
        var session = _session;
        // Detached before disposal so that concurrent handlers see no session. Finished is then
        // applied directly, because the detached session's later events may not arrive.
        _session = null;
        await session.DisposeAsync();
        OnStateChanged(DebugState.Finished);
    }

    /// <summary>
    /// A text snapshot: the state line, one "frame name location" line per frame, variables
    /// indented two spaces per depth as "name = value", then the output.
    /// </summary>
    public string ConsoleText => _state.Text + "\n" + string.Join("\n", _frames.Select(f => "frame " + f.Name + " " + f.Location)) + "\n" + string.Join("\n", _variables.Select(v => new string(' ', v.Depth * 2) + v.Name + " = " + v.Value)) + "\n" + _console.Text;

    /// <summary>
    /// Starts closing without waiting for it to finish.
    /// </summary>
    public void Dispose() => _ = CloseAsync();

    /// <summary>
    /// _closing is set before stopping so that a launch finishing during the stop discards its
    /// session.
    /// </summary>
    public Task CloseAsync() { _closing = true; return _closeTask ??= StopAsync(); }
}
