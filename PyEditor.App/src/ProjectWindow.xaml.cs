/*
 * Hosts one project's workspace in a window: the constructor wraps the editor and this window (as
 * the workspace's UI callbacks) in a WorkspaceModel, restores the saved window state, builds
 * commands, menus, rails and splitters, and then subscribes to settings, document, workspace and
 * editor events. Handlers for editor and workspace events queue their work on the window's
 * DispatcherQueue before touching controls. Window moves and resizes are debounced into a single
 * layout save. Closing unsubscribes from settings, stops the timer and the editor, and disposes
 * the workspace. Dialog requests from the workspace are forwarded to the Dialogs helper.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Panels;
using PyEditor.App.Services;
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;
using PyEditor.Core.Python;
using PyEditor.Core.Projects;
using PyEditor.Core.Tools;
using PyEditor.Core.Text;
using PyEditor.App.Views;
using PyEditor.Desktop;
using System.ComponentModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace PyEditor.App;

public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    /// <summary>
    /// Saved per-project window state; its null width and height fall back to 1440 by 900 in the
    /// constructor.
    /// </summary>
    private readonly WindowState _layout;
    private bool _closingConfirmed;
    /// <summary>
    /// One-shot 250 ms timer that debounces layout saves while the window is being moved or
    /// resized.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _layoutTimer;
    private MenuFlyoutItem _runToCursorMenu = null!;
    private Splitter _leftSplitter = null!;
    private Splitter _rightSplitter = null!;
    private Splitter _dockSplitter = null!;
    private bool _reorderingTabs;
    private bool _updatingConfigurations;
    private MenuFlyout? _editorContextMenu;
    /// <summary>
    /// Command ids such as "file.new" and "file.openFolder" map to their async actions here.
    /// </summary>
    private readonly Dictionary<string, Func<Task>> _commands = new();
    /// <summary>
    /// Shortcut keys are matched ignoring case.
    /// </summary>
    private readonly Dictionary<string, string> _shortcuts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (RailButton Button, Func<UserControl> Factory)> _leftTools = new();
    private readonly Dictionary<string, (RailButton Button, Func<UserControl> Factory)> _rightTools = new();
    private readonly Dictionary<string, (SelectableToolButton Button, Func<UserControl> Factory)> _dockTools = new();
    private readonly Dictionary<string, UserControl> _panels = new();
    private readonly Dictionary<string, RailButton> _dockRailButtons = new();
    /// <summary>
    /// Keeps the TabViewItem shown for each open document.
    /// </summary>
    private readonly Dictionary<EditorDocument, TabViewItem> _tabItems = new();

    public WorkspaceModel Workspace { get; }
    public string PreviewOnlyNotice => Editor.PreviewOnlyNotice;
    public bool IsActive { get; private set; }
    /// <summary>
    /// Yields left rail, right rail, dock rail and dock tool buttons, in that order.
    /// </summary>
    public IEnumerable<SelectableToolButton> SelectionTools => _leftTools.Values.Select(static tool => tool.Button)
        .Concat(_rightTools.Values.Select(static tool => tool.Button))
        .Concat(_dockRailButtons.Values)
        .Concat(_dockTools.Values.Select(static tool => tool.Button));

    public ProjectWindow(ProjectStore project)
    {
        InitializeComponent();
        Workspace = new WorkspaceModel(project, Editor, this);
        _layout = project.LoadWindowState();
        Title = AppText.F($"{project.Name} — Py Editor");
        ProjectNameText.Text = project.Name;
        // Uses the saved size, falling back to 1440 by 900, and the saved position and maximized
        // state.
        WindowChrome.Configure(this, DragRegion, _layout.Width ?? 1440, _layout.Height ?? 900, 900, 560, false, _layout.X, _layout.Y, _layout.Maximized);
        // The title row stays left-to-right, while the menu follows the root's flow direction.
        TitleRow.FlowDirection = FlowDirection.LeftToRight;
        Menu.FlowDirection = Root.FlowDirection;
        _layoutTimer = DispatcherQueue.CreateTimer();
        _layoutTimer.Interval = TimeSpan.FromMilliseconds(250);
        _layoutTimer.IsRepeating = false;
        _layoutTimer.Tick += (_, _) => SaveLayout();
        AppWindow.Changed += (_, args) =>
        {
            if (args.DidPositionChange || args.DidSizeChange || args.DidPresenterChange)
            {
                // Stopping before starting restarts the interval, so a drag that raises many
                // Changed events saves once, 250 ms after the last one.
                _layoutTimer.Stop();
                _layoutTimer.Start();
            }
        };
        Root.SizeChanged += delegate { ApplyLayout(false); };
        RegisterCommands();
        BuildMenus();
        BuildRails();
        BuildSplitters();
        RestoreLayout();
        ApplyToolVisibility();
        AppServices.Settings.Changed += OnSettingsChanged;
        // Settings is an app-wide service, so without this removal it would keep calling into a
        // closed window.
        Closed += delegate { AppServices.Settings.Changed -= OnSettingsChanged; };
        Workspace.Documents.CollectionChanged += OnDocumentsChanged;
        Workspace.PropertyChanged += OnWorkspaceChanged;
        Workspace.ProblemsChanged += UpdateProblemCounts;
    Workspace.EditorStatusChanged += status => DispatcherQueue.TryEnqueue(() =>
        {
            // When UpdateEditorStatusVisibility returns false, the status texts are left as they
            // are.
            if (!UpdateEditorStatusVisibility()) return;
            CursorStatus.Text = AppText.F($"Ln {status.Line}, Col {status.Column}");
            IndentStatus.Text = status.UsesSpaces
                ? AppText.F($"Spaces: {status.TabSize}")
                : AppText.F($"Tabs: {status.TabSize}");
            // With no selected document, the encoding part is empty and only " · " plus the line
            // ending is shown.
            EncodingStatus.Text = Workspace.Selected?.EncodingName + " · " + status.LineEnding;
        });
        Workspace.ReferencesFound += (_, references) => DispatcherQueue.TryEnqueue(() =>
        {
            ShowLeft("search", false);
            Panel<SearchPanel>("search").ShowReferences(references);
        });
        // The returned tasks are discarded; these handlers start the command and do not wait for
        // it.
        Editor.CreateFileRequested += () => _ = ExecuteAsync("file.new");
        Editor.SelectFolderRequested += () => _ = ExecuteAsync("file.openFolder");
        Editor.HostKey += key => DispatcherQueue.TryEnqueue(() => _ = HandleShortcutAsync(key));
        Editor.ContextMenuRequested += (line, x, y) => DispatcherQueue.TryEnqueue(() => ShowEditorContextMenu(line, x, y));
        Root.KeyDown += OnRootKeyDown;
        UpdateInterpreterStatus();
        UpdateRunConfigurations();
        UpdateProblemCounts();
        UpdateEditorStatusVisibility();
        Activated += OnActivated;
        AppWindow.Closing += OnClosing;
        // Teardown order: stop pending layout saves, stop the editor, then dispose the workspace.
        Closed += delegate
        {
            _layoutTimer.Stop();
            Editor.Stop();
            Workspace.Dispose();
        };
        _ = StartAsync();
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation state other than Deactivated counts as active, and each activation
        // rechecks the project folder.
        IsActive = args.WindowActivationState != WindowActivationState.Deactivated;
        if (IsActive) Workspace.EnsureProjectFolder();
    }

    public void BringToFront() => WindowChrome.BringToFront(this);
    Task<bool?> IWorkspaceUi.AskSaveAsync(string fileName) => Dialogs.AskSaveAsync(Content.XamlRoot, fileName);
    Task<ExternalChangeChoice> IWorkspaceUi.AskExternalChangeAsync(string fileName, bool saving)
        => Dialogs.AskExternalChangeAsync(Content.XamlRoot, fileName, saving);
    /// <summary>
    /// Returns null if the user declines the confirmation or cancels the picker. A file with no
    /// extension is offered ".txt".
    /// </summary>
    async Task<string?> IWorkspaceUi.OfferSaveAsAsync(string fileName, string message)
    {
        if (!await Dialogs.ConfirmAsync(Content.XamlRoot, AppText.F($"Could not save {fileName}"), message, AppText.T("Save As…"), false)) return null;
        var extension = Path.GetExtension(fileName);
        return await Dialogs.PickSaveFileAsync(this, fileName, AppText.T("Text file"), new[] { extension is { Length: > 0 } ? extension : ".txt" });
    }

    private async Task SaveAsAsync()
    {
        var document = Workspace.Selected;
        // Nothing happens when there is no selection or when the document is read-only or an
        // image.
        if (document is null || !document.IsEditable || document.IsImage) return;
        var extension = Path.GetExtension(document.Path);
        var path = await Dialogs.PickSaveFileAsync(this, document.Name, AppText.T("Text file"), new[] { extension.Length > 0 ? extension : ".txt" });
        // A null path means the picker was cancelled.
        if (path is not null) await Workspace.SaveAsAsync(document, path);
    }

    void IWorkspaceUi.ShowError(string title, string message) => WindowManager.ShowErrorOnActiveWindow(title, message);

    /// <summary>
    /// Returns an empty string for an unknown id or for a panel type that has no text to report.
    /// </summary>
    public string PanelText(string id) => _panels.TryGetValue(id, out var panel) ? panel switch
    {
        RunPanel run => run.OutputText,
        ConsolePanel console => console.OutputText,
        DebugPanel debug => debug.ConsoleText,
        TestsPanel tests => tests.SummaryText,
        ProfilerPanel profiler => profiler.SummaryText,
        OllamaPanel ollama => ollama.SummaryText,
        ProblemsPanel problems => problems.SummaryText,
        PackagesPanel packages => packages.SummaryText,
        GitPanel git => git.SummaryText,
        _ => "",
    } : "";

    private async Task StartAsync()
    {
        // Runs the Git refresh, the restore of open files and the dependency check in sequence.
        // After each await it checks IsDisposed, because the window may have closed in the
        // meantime.
        await Workspace.RefreshGitAsync();
        if (Workspace.IsDisposed) return;
        await Workspace.RestoreOpenFilesAsync();
        if (Workspace.IsDisposed) return;
        await CheckDependenciesAsync(false);
    }

    public bool HasMissingDependencies => Workspace.MissingDependencies.Count > 0;

    /// <summary>
    /// Null while the bar is closed; the install label is appended only when the bar's action
    /// button is visible.
    /// </summary>
    public string? DependencyPrompt => DependencyBar.IsOpen
        ? DependencyBar.Message + (DependencyBar.ActionButton.Visibility == Visibility.Visible
            ? AppText.T(" [Install Dependencies]")
            : "")
        : null;
}
