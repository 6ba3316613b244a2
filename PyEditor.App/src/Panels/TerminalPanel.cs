using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Localization;
using PyEditor.Core.Python;
using PyEditor.Desktop;

namespace PyEditor.App.Panels;

/// <summary>
/// Integrated terminal built around a real pseudoconsole (ConPTY) attached to an xterm.js view in
/// a WebView2. Each session starts in the project folder and activates the project's
/// <c>.venv</c> when the project has one.
/// </summary>
public sealed class TerminalPanel : UserControl, IFocusablePanel, IDisposable
{
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    private readonly WebView2 _web = new() { FlowDirection = FlowDirection.LeftToRight, DefaultBackgroundColor = Microsoft.UI.Colors.Transparent };
    private readonly TextBlock _title = Ui.Caption("");
    private PseudoConsole? _console;
    private bool _pageReady;
    private bool _initialized;
    private short _columns = 120, _rows = 30;
    private string? _directory;
    private bool _replacing;
    private bool _disposed;
    private readonly SemaphoreSlim _restartGate = new(1, 1);

    public TerminalPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;
        _title.VerticalAlignment = VerticalAlignment.Center;

        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Padding = new Thickness(6, 4, 6, 4)
        };
        // "New Session" closes the process still running in this panel and lands the user at a bare
        // prompt, discarding their shell history and any half-written command. Ask first.
        header.Children.Add(Ui.IconButton("\uE710", AppText.T("New Session"), (_, _) => RequestNewSessionAsync(), 14));
        header.Children.Add(Ui.IconButton("\uE74D", AppText.T("Clear"), (_, _) => _web.ExecuteScriptAsync("pyTerminal.clear()"), 14));
        header.Children.Add(Ui.IconButton("\uE8C8", AppText.T("Copy Project Path"),
            (_, _) => ProjectWindow.CopyText(_model.Project.Root), 14));
        header.Children.Add(_title);

        Grid grid = new();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(header);
        Grid.SetRow(_web, 1);
        grid.Children.Add(_web);
        Content = grid;

        Loaded += async (_, _) => await InitializeAsync();
    }

    #region Public integration points

    /// <summary>Full terminal buffer including scrollback, as xterm.js serialized it.</summary>
    public async Task<string> BufferTextAsync()
    {
        if (!_pageReady)
        {
            return AppText.T("(terminal page not ready)");
        }

        string json = await _web.ExecuteScriptAsync("pyTerminal.text()");
        // ExecuteScriptAsync returns the script result JSON-encoded, so the string has to be
        // deserialized once more to get the raw buffer text.
        return JsonSerializer.Deserialize<string>(json) ?? "";
    }

    /// <summary>The process id of the running session, when one is running.</summary>
    public int? SessionProcessId =>
        _console is { HasExited: false } console ? console.ProcessId : null;

    /// <summary>
    /// Text sent before a shell exists, or between restarts, is dropped.
    /// </summary>
    public void SendText(string text) => _console?.Write(text);

    /// <summary>Runs a script in the terminal page and returns its JSON-encoded result.</summary>
    public async Task<string> EvaluateAsync(string script) => await _web.ExecuteScriptAsync(script);

    public async Task CaptureAsync(string path)
    {
        using FileStream stream = File.Create(path);
        await _web.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png, stream.AsRandomAccessStream());
    }

    #endregion

    public void FocusPrimary()
    {
        _web.Focus(FocusState.Programmatic);
        if (_pageReady)
        {
            _ = _web.ExecuteScriptAsync("pyTerminal.focus()");
        }
    }

    /// <summary>Opens a session in <paramref name="directory"/>, replacing the current one.</summary>
    public async Task OpenAtAsync(string? directory)
    {
        // Before the page reports ready, the directory is only remembered. The "ready" message
        // starts the first shell, and that start picks up this remembered directory.
        if (!_pageReady)
        {
            _directory = directory;
        }

        _window.ShowDock("terminal", focus: true);
        if (_pageReady)
        {
            await RequestNewSessionAsync(directory);
        }
    }

    /// <summary>
    /// Starts a fresh session, asking first when one is running. Closes the old pseudoconsole,
    /// which stops the processes running in it.
    /// </summary>
    public async Task RequestNewSessionAsync(string? directory = null)
    {
        if (_replacing || _disposed)
        {
            return;
        }

        // This flag guards the whole confirm-and-restart sequence, so a second click while the
        // dialog is open returns at once instead of stacking a second dialog. It is cleared in
        // finally, so a cancelled or failed attempt never leaves the panel stuck.
        _replacing = true;
        try
        {
            // The confirmation is skipped when no shell is running or it has already exited, since
            // there is nothing left to stop.
            if (_console is { HasExited: false } &&
                !await Dialogs.ConfirmAsync(XamlRoot,
                    AppText.T("Replace the current Terminal session?"),
                    AppText.T("The current session and any processes running in it will be stopped. Cancel to keep them running."),
                    AppText.T("Replace Session")))
            {
                return;
            }

            // A null directory keeps whatever was previously requested, so New Session from the
            // header does not discard a pending OpenAt target.
            if (directory is not null)
            {
                _directory = directory;
            }
            if (_pageReady)
            {
                await RestartAsync();
            }
        }
        finally
        {
            _replacing = false;
        }
    }

    private async Task InitializeAsync()
    {
        // Loaded can fire more than once when the control is re-parented. Without this flag, the
        // handlers would be attached twice and every message would be handled twice.
        if (_initialized)
        {
            return;
        }
        _initialized = true;

        await _web.EnsureCoreWebView2Async();
        CoreWebView2 web = _web.CoreWebView2;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;
        web.SetVirtualHostNameToFolderMapping(
            "pyeditor-terminal.local", TerminalLaunch.AssetsDirectory, CoreWebView2HostResourceAccessKind.Allow);
        // Lets the terminal page read the clipboard for paste.
        web.PermissionRequested += (_, args) =>
        {
            if (args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
            {
                args.State = CoreWebView2PermissionState.Allow;
            }
        };
        web.WebMessageReceived += OnMessage;
        _web.Source = new Uri(TerminalLaunch.PageUri);
    }

    private void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        using JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson);
        JsonElement root = document.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "ready":
                // The page size is read before the first start, so the pseudoconsole is created
                // with the real grid size rather than the 120x30 defaults.
                _pageReady = true;
                // The values are narrowed to short because the pseudoconsole size takes 16-bit
                // dimensions. A value above 32767 would wrap to a negative number.
                _columns = (short)root.GetProperty("cols").GetInt32();
                _rows = (short)root.GetProperty("rows").GetInt32();
                ApplyTheme();
                // Start the shell the page has had a real terminal to initialize into, rather than
                // guessing when WebView2's async init returns (and without a click to confuse its
                // pointer routing).
                if (_console is null)
                {
                    _ = RestartAsync();
                }
                break;
            case "input":
                // The shell might have not been started yet: WebView2's async initialization
                // can complete after the page already reports keystrokes.
                _console?.Write(root.GetProperty("data").GetString() ?? "");
                break;
            case "resize":
                _columns = (short)root.GetProperty("cols").GetInt32();
                _rows = (short)root.GetProperty("rows").GetInt32();
                // While no shell is running, the new size is still kept in the fields, so the next
                // start uses it.
                _console?.Resize(_columns, _rows);
                break;
            case "key":
                // The page swallowed Ctrl+key while xterm had focus; give the project shortcut a
                // chance to act, the equivalent of WPF's PreviewKeyDown bubbling to the host.
                _ = _window.ExecuteAsync(root.GetProperty("action").GetString());
                break;
        }
    }

    private void ApplyTheme()
    {
        _ = _web.ExecuteScriptAsync(
            TerminalLaunch.ThemeScript(ThemeService.Current));
    }

    private async Task RestartAsync()
    {
        // Concurrent Restarts (a python.run clicked while the initial one is still awaiting
        // project I/O) would otherwise both pass the check and spawn duplicate shells.
        await _restartGate.WaitAsync();
        try
        {
            await RestartCoreAsync();
        }
        finally
        {
            _restartGate.Release();
        }
    }

    /// <summary>
    /// Closes the previous pseudoconsole, terminating what still runs in it, and starts a fresh
    /// shell in the requested or remembered directory.
    /// </summary>
    private async Task RestartCoreAsync()
    {
        if (_disposed || !_model.EnsureProjectFolder())
        {
            return;
        }
        // Disposing the old pseudoconsole before starting a new one ends the processes still
        // running in it. The field is cleared at once, so late Output and Exited callbacks from
        // the old console fail their identity check.
        _console?.Dispose();
        _console = null;
        await _web.ExecuteScriptAsync("pyTerminal.reset()");
        // The awaited reset yields to the UI thread, and Dispose can run during that yield.
        if (_disposed)
        {
            return;   // the page was torn down mid-reset
        }

        // The order of precedence is the explicitly requested directory, then the remembered one,
        // then the project root. An empty remembered value counts as absent.
        string directory = _directory
            ?? (_model.Project.State.TerminalDirectory is { Length: > 0 } remembered ? remembered : _model.Project.Root);
        // A remembered folder may have been deleted on disk since it was saved, so the start falls
        // back to the project root.
        if (!Directory.Exists(directory))
        {
            directory = _model.Project.Root;
        }

        (string commandLine, string title) = TerminalLaunch.Shell();
        _model.RefreshInterpreter();
        var interpreter = _model.Interpreter;
        var environment = TerminalLaunch.EnvironmentFor(interpreter);
        if (interpreter.Mode == InterpreterMode.ProjectEnvironment)
        {
            // A user-chosen shell (pwsh, bash, ...) may not read PROMPT, so the project venv
            // is also activated explicitly below, once the interpreter version is probed.
            bool usesCustomShell = !string.IsNullOrWhiteSpace(AppServices.Settings.Current.TerminalShell);
            // The PROMPT mark only affects Command Prompt. Other shells get the activation through
            // the rewritten command line below.
            if (!usesCustomShell && title == "Command Prompt")
            {
                environment["PROMPT"] = "(.venv) $P$G";
            }

            var probed = interpreter.Executable is { } interpreterPath
                ? await EnvironmentProbe.ProbeAsync(interpreterPath)
                : null;

            // The project folder might be gone (removed on disk) while the interpreter was probing;
            // spawning into the directory the probe saw would fail.
            if (_disposed || !_model.EnsureProjectFolder())
            {
                return;
            }
            string notice = TerminalActivation.Notice(probed?.Version);
            commandLine = TerminalActivation.ShellCommand(
                commandLine, isProjectEnvironment: true, isCustomShell: usesCustomShell,
                isPowerShell: title.Contains("PowerShell", StringComparison.OrdinalIgnoreCase),
                notice: notice);
            if (usesCustomShell && interpreter.Executable is { } python)
            {
                // A custom shell may never read PROMPT, so source the environment explicitly -
                // and write its notice, which supplied custom commands would otherwise omit.
                commandLine = TerminalActivation.CustomShellWithNotice(commandLine, python, notice);
            }
            else if (usesCustomShell)
            {
                await _web.ExecuteScriptAsync(TerminalLaunch.WriteScript(notice));
            }
        }

        // The probe and the script awaits above are yield points, so disposal is checked again
        // right before the process is spawned.
        if (_disposed)
        {
            return;
        }
        try
        {
            PseudoConsole console = PseudoConsole.Start(commandLine, directory, environment, _columns, _rows);
            console.Output += bytes => OnConsoleOutput(console, bytes);
            console.Exited += code => OnConsoleExited(console, code);
            _console = console;
            _title.Text = title + " · " + directory;
            // The directory is remembered only after a successful start, and the one-shot request
            // is cleared so later restarts fall back to the remembered folder.
            _model.Project.State.TerminalDirectory = directory;
            // If the start fails, _directory is left as it was, so a retry tries the same folder
            // again.
            _directory = null;
        }
        catch (Exception error)
        {
            // A start failure is shown in the terminal page rather than thrown, because callers
            // such as the ready handler discard the task.
            Log.Error("Terminal failed to start", error);
            _ = _web.ExecuteScriptAsync(TerminalLaunch.WriteScript(
                AppText.F($"Could not start {title}: {error.Message}\r\n")));
        }
    }

    /// <summary>
    /// Forwards shell output to the page while the console that produced it is still current:
    /// a shell killed by a Restart must not write its exit text into the freshly reset terminal.
    /// </summary>
    private void OnConsoleOutput(PseudoConsole console, byte[] bytes)
    {
        // The script is built before enqueueing, so the byte buffer is consumed here and the UI
        // thread only receives the finished string.
        string script = TerminalLaunch.WriteScript(bytes);
        DispatcherQueue.TryEnqueue(() =>
        {
            // Output is raised off the UI thread and the WebView2 can only be driven on it. The
            // console identity is rechecked once the queued work runs, because a Restart may have
            // swapped consoles between enqueue and execution.
            if (!_disposed && ReferenceEquals(_console, console))
            {
                _ = _web.ExecuteScriptAsync(script);
            }
        });
    }

    private void OnConsoleExited(PseudoConsole console, int code)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Exit text is written only for the current console. A console closed by a Restart
            // also raises Exited, and its message would otherwise land in the freshly reset page.
            if (!ReferenceEquals(_console, console))
            {
                return;   // already replaced by a Restart
            }
            _ = _web.ExecuteScriptAsync(TerminalLaunch.WriteScript(TerminalLaunch.ExitedMessage(code)));
        });
    }

    public void Dispose()
    {
        // The flag is set first, so in-flight restarts and queued output callbacks stop at their
        // next check.
        _disposed = true;
        _console?.Dispose();
        _console = null;
    }
}
