/*
 * Tracks the app's top-level windows, which are at most one launcher and a list of project
 * windows, and routes requests to open folders or files to them. Opening reuses a window whose
 * project root matches or contains the path. Otherwise it builds a ProjectWindow from a
 * ProjectStore, registers it and closes the launcher. Closing the last project window brings the
 * launcher back unless a quit is underway. QuitAsync closes project windows one by one and stops
 * when one declines. _quitting and _quitPhase are shared across these methods and exposed through
 * QuitState.
 */
namespace PyEditor.App.Services;
using Microsoft.UI.Xaml;
using PyEditor.Core.Localization;
using PyEditor.Desktop;

public static class WindowManager {
    /// <summary>
    /// Kept in opening order, so ActiveProject's fallback is the most recently opened window.
    /// </summary>
    private static readonly List<ProjectWindow> ProjectWindows = new();
    private static LauncherWindow? _launcher;
    private static bool _quitting;
    /// <summary>
    /// Holds the dispatcher queue of the thread that runs this class's static initialization.
    /// GetForCurrentThread returns null on a thread without one.
    /// </summary>
    public static Microsoft.UI.Dispatching.DispatcherQueue Dispatcher { get; } =
        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
    private static string _quitPhase = "idle";

    public static IReadOnlyList<ProjectWindow> OpenProjects => ProjectWindows;

    public static LauncherWindow? Launcher => _launcher;

    /// <summary>
    /// Null only when no project window is open.
    /// </summary>
    public static ProjectWindow? ActiveProject => ProjectWindows.FirstOrDefault(w => w.IsActive)
        ?? ProjectWindows.LastOrDefault();

    public static void Open(IReadOnlyList<string> paths) {
        // With no paths, shows the launcher if no project is open, otherwise brings the active
        // project forward.
        if (paths.Count == 0) {
            if (ProjectWindows.Count == 0) ShowLauncher();
            else ActiveProject?.BringToFront();
            return;
        }
        foreach (var path in paths) {
            // Paths that are neither an existing folder nor an existing file are skipped silently.
            if (Directory.Exists(path)) OpenProject(path);
            else if (File.Exists(path)) OpenFile(path);
        }
    }

    public static void ShowLauncher() {
        _launcher ??= CreateLauncher();
        _launcher.Activate();
        WindowChrome.BringToFront(_launcher);
    }

    private static LauncherWindow CreateLauncher() {
        var launcher = new LauncherWindow();
        TelemetryWindows.Observe(launcher);
        // Clearing the field lets the next ShowLauncher create a fresh launcher.
        launcher.Closed += (_, _) => _launcher = null;
        return launcher;
    }

    public static ProjectWindow? OpenProject(string folder, string? file = null, int? line = null) {
        var existing = ProjectWindows.FirstOrDefault(w =>
            Core.Projects.ProjectPaths.PathsEqual(w.Workspace.Project.Root, folder));
        if (existing is not null) {
            existing.BringToFront();
            // The file opens in the background; the task is not awaited.
            if (file is not null) _ = existing.Workspace.OpenFileAsync(file, line);
            return existing;
        }

        Core.Projects.ProjectStore store;
        // Only I/O and access errors are reported to the user; other exceptions propagate.
        try { store = Core.Projects.ProjectStore.Open(folder, AppServices.Paths, AppServices.Catalog); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            ShowErrorOnActiveWindow(AppText.T("Could not open the project"), ex.Message);
            return null;
        }
        var window = new ProjectWindow(store);
        TelemetryWindows.Observe(window);
        ProjectWindows.Add(window);
        window.Closed += (_, _) => {
            ProjectWindows.Remove(window);
            // The launcher reappears when the last project closes, except while QuitAsync is
            // closing windows.
            if (ProjectWindows.Count == 0 && _launcher is null && !_quitting) ShowLauncher();
        };
        window.Activate();
        if (file is not null) _ = window.Workspace.OpenFileAsync(file, line);
        _launcher?.Close();
        return window;
    }

    public static void OpenFile(string file, int? line = null) {
        var existing = ProjectWindows.FirstOrDefault(w =>
            Core.Projects.ProjectPaths.IsInside(file, w.Workspace.Project.Root));
        if (existing is not null) {
            existing.BringToFront();
            _ = existing.Workspace.OpenFileAsync(file, line);
            return;
        }
        // Picks the deepest recent project containing the file. With recent C:\src and C:\src\app,
        // a file under C:\src\app opens there because that path is longer. With no match, the
        // file's own folder becomes the project.
        OpenProject(AppServices.Catalog.RecentProjects.Select(r => r.LastKnownPath)
            .Where(p => Core.Projects.ProjectPaths.IsInside(file, p)).OrderByDescending(p => p.Length).FirstOrDefault()
            ?? Path.GetDirectoryName(file)!, file, line);
    }

    /// <summary>
    /// A snapshot of quit progress and the paths of each project's unsaved documents.
    /// </summary>
    public static object QuitState => new {
        quitting = _quitting, phase = _quitPhase,
        projects = ProjectWindows.Select(w => new {
            name = w.Workspace.Project.Root,
            dirty = w.Workspace.Documents.Where(d => d.IsDirty).Select(d => d.Path).ToArray()
        }).ToArray()
    };

    public static async Task QuitAsync() {
        // Repeated calls while a quit is running return at once.
        if (_quitting) return;
        _quitting = true;
        try {
            // Iterates over a copy because each Close runs the handler that removes the window
            // from ProjectWindows.
            foreach (var window in ProjectWindows.ToList()) {
                _quitPhase = $"closing {window.Workspace.Project.Root}";
                // If any window declines, the quit is abandoned; windows already closed stay
                // closed.
                if (!await window.TryCloseAsync()) {
                    _quitting = false;
                    _quitPhase = "cancelled";
                    return;
                }
                window.Close();
            }
            _quitPhase = "exit";
            _launcher?.Close();
            Application.Current.Exit();
        } catch {
            _quitting = false;
            _quitPhase = "failed";
            throw;
        }
    }

    public static void ShowErrorOnActiveWindow(string title, string message) {
        // Falls back to the launcher; nothing is shown when neither window has loaded content.
        var window = ActiveProject as Window ?? _launcher as Window;
        if (window?.Content?.XamlRoot is { } root)
            _ = Dialogs.ShowMessageAsync(root, title, message);
    }
}
