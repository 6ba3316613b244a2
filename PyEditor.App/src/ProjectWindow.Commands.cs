/*
 * Builds the window's command table and connects it to the keyboard and to the dependency warning
 * bar. RegisterCommands fills _commands with id-to-action entries and _shortcuts with chord-to-id
 * entries. OnRootKeyDown turns each key press into a chord string with Combo, looks it up in
 * _shortcuts and runs the bound id through ExecuteAsync. ExecuteAsync is the shared entry point
 * that logs a failing command and shows the error in a dialog. CheckDependenciesAsync asks the
 * workspace for a dependency check and opens or closes DependencyBar from the result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PyEditor.App.Panels;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Localization;
using PyEditor.Desktop;
using Windows.System;
using Windows.UI.Core;


namespace PyEditor.App;

/// <summary>A full IDE window rooted at a specific project workspace.</summary>
public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    /// <summary>
    /// These raw key codes are matched by name in Combo; a key that Combo does not list yields no
    /// chord and can never trigger a shortcut.
    /// </summary>
    private const VirtualKey OemPlusKey = (VirtualKey)187;
    private const VirtualKey OemCommaKey = (VirtualKey)188;
    private const VirtualKey OemMinusKey = (VirtualKey)189;
    private const VirtualKey OemTildeKey = (VirtualKey)192;

    /// <summary>
    /// afterFailedRun is passed straight to the workspace check, and the bar's text comes from the
    /// prompt returned with it.
    /// </summary>
    public async Task CheckDependenciesAsync(bool afterFailedRun = false)
    {
        var (superseded, prompt) = await Workspace.CheckDependenciesAsync(afterFailedRun);
        // A newer check replaced this one: its result decides the bar, which may already show it.
        if (superseded) return;
        // No prompt from a current check means nothing new to ask; the bar is closed only once no
        // dependencies remain missing, so a still-relevant warning stays visible.
        if (prompt is null)
        {
            if (Workspace.MissingDependencies.Count == 0) DependencyBar.IsOpen = false;
            return;
        }
        // The install button is collapsed when the prompt cannot install, so the bar then offers
        // only its message and close button.
        DependencyBar.ActionButton.Visibility = prompt.CanInstall ? Visibility.Visible : Visibility.Collapsed;
        DependencyBar.Title = PyEditor.Desktop.DependencyPrompt.Title;
        DependencyBar.ActionButton.Content = PyEditor.Desktop.DependencyPrompt.InstallAction;
        DependencyBar.Message = prompt.Message;
        DependencyBar.IsOpen = true;
    }
    /// <summary>
    /// The bar is closed before installation starts; a later call to CheckDependenciesAsync that
    /// returns a prompt opens it again.
    /// </summary>
    private async void DependencyBarInstall_Click(object sender, RoutedEventArgs e)
    {
        DependencyBar.IsOpen = false;
        await this.Panel<PackagesPanel>("packages").InstallProjectDependenciesAsync();
    }
    /// <summary>
    /// Closing the bar dismisses the missing dependencies in the workspace rather than only hiding
    /// the bar.
    /// </summary>
    private void DependencyBar_CloseButtonClick(InfoBar sender, object args) => Workspace.DismissMissingDependencies();

    /// <summary>
    /// Registration overwrites existing entries: a repeated id replaces its action, and a repeated
    /// chord moves to the latest id while the earlier id keeps its action but loses the chord.
    /// </summary>
    private void Command(string id, Func<Task> action, string? shortcut = null)
    {
        _commands[id] = action;
        if (shortcut is not null) _shortcuts[shortcut] = id;
    }
    /// <summary>
    /// Wrapping synchronous actions in a completed task lets every command share one
    /// Func&lt;Task&gt; table and the same error handling in ExecuteAsync.
    /// </summary>
    private void Command(string id, Action action, string? shortcut = null)
        => Command(id, () =>
        {
            action();
            return Task.CompletedTask;
        }, shortcut);

    /// <summary>
    /// An unknown id does nothing; an exception thrown while starting or awaiting the action is
    /// logged with the id and shown in a message dialog instead of reaching the caller.
    /// </summary>
    public async Task ExecuteAsync(string id)
    {
        if (!_commands.TryGetValue(id, out var action)) return;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Error($"Command {id} failed", ex);
            await Dialogs.ShowMessageAsync(Content.XamlRoot, AppText.T("The command failed"), ex.Message);
        }
    }

    /// <summary>Runs the command bound to a key chord such as <c>ctrl+s</c>.</summary>
    private Task HandleShortcutAsync(string combo)
        => _shortcuts.TryGetValue(combo, out var id) ? ExecuteAsync(id) : Task.CompletedTask;

    private void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var combo = Combo(e.Key);
        // Only bound chords are marked handled, so every other key keeps routing to the focused
        // control, such as the editor.
        if (combo is null || !_shortcuts.ContainsKey(combo)) return;
        e.Handled = true;
        // The task is discarded because ExecuteAsync already catches and reports failures.
        _ = HandleShortcutAsync(combo);
    }

    /// <summary>Normalises a key press into the canonical chord we bind ctrl/shift/alt and a key name, e.g. "ctrl+shift+p".</summary>
    private static string? Combo(VirtualKey key)
    {
        // Modifier state is read from the current thread's keyboard when the key arrives, not from
        // the event arguments.
        static bool Down(VirtualKey k) => InputKeyboardSource.GetKeyStateForCurrentThread(k).HasFlag(CoreVirtualKeyStates.Down);
        // Letters become lowercase, top-row digits become characters, and F-keys are numbered from
        // one, e.g. F5 gives 5 - 0 + 1 = "f5"; numeric keypad digits and other keys give null.
        var name = key switch
        {
            >= VirtualKey.A and <= VirtualKey.Z => ((char)('a' + (key - VirtualKey.A))).ToString(),
            >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)('0' + (key - VirtualKey.Number0))).ToString(),
            >= VirtualKey.F1 and <= VirtualKey.F12 => "f" + (key - VirtualKey.F1 + 1),
            VirtualKey.Tab => "tab",
            OemTildeKey => "`",
            OemCommaKey => ",",
            OemPlusKey => "=",
            OemMinusKey => "-",
            _ => null,
        };
        // Returning before reading modifiers means that pressing Ctrl, Shift or Alt alone never
        // forms a chord.
        if (name is null) return null;
        var ctrl = Down(VirtualKey.Control);
        var shift = Down(VirtualKey.Shift);
        var alt = Down(VirtualKey.Menu);
        // Modifiers are always emitted in the order ctrl, shift, alt, so a registered chord only
        // matches in that order: "shift+alt+f" can fire, but "alt+shift+f" never would. Pressing
        // Ctrl+Shift+P gives "ctrl+shift+p".
        return (ctrl ? "ctrl+" : "") + (shift ? "shift+" : "") + (alt ? "alt+" : "") + name;
    }

    /// <summary>
    /// Every shortcut string here must use Combo's output form: lowercase, modifiers in
    /// ctrl-shift-alt order, and only key names that Combo produces. Commands without a chord can
    /// still be run by id through ExecuteAsync.
    /// </summary>
    private void RegisterCommands()
    {
        // File
        Command("file.new", NewFileAsync, "ctrl+n");
        // file.newProject and file.launcher run the same launcher action under two ids and two
        // chords.
        Command("file.newProject", () => WindowManager.ShowLauncher(), "ctrl+shift+n");
        Command("file.openFile", OpenFileAsync, "ctrl+o");
        Command("file.openFolder", OpenFolderAsync);
        Command("file.launcher", () => WindowManager.ShowLauncher(), "ctrl+shift+h");
        // The async wrappers adapt the workspace save calls to the Func<Task> overload so their
        // failures reach ExecuteAsync.
        Command("file.save", async () => await Workspace.SaveAsync(), "ctrl+s");
        Command("file.saveAs", SaveAsAsync);
        Command("file.saveAll", async () => await Workspace.SaveAllAsync(), "ctrl+shift+s");
        Command("file.close", CloseTabAsync, "ctrl+w");
        Command("file.projectSettings", ProjectSettingsAsync);
        Command("file.createConfiguration", CreateConfigurationAsync);
        Command("file.localHistory", LocalHistoryAsync);
        // With no selected item, the project root is revealed instead.
        Command("file.reveal", () => RevealInExplorer(Workspace.Selected?.Path ?? Workspace.Project.Root));
        Command("file.settings", SettingsAsync, "ctrl+,");
        Command("file.closeWindow", CloseWindowAsync);
        Command("file.quit", () => WindowManager.QuitAsync());

        // Edit
        Command("edit.undo", () => Workspace.Editor.RunCommandAsync("undo"));
        Command("edit.redo", () => Workspace.Editor.RunCommandAsync("redo"));
        Command("edit.find", () => Workspace.Editor.RunCommandAsync("find"));
        Command("edit.replace", () => Workspace.Editor.RunCommandAsync("replace"));
        Command("edit.comment", () => Workspace.Editor.RunCommandAsync("togglecomment"));
        Command("edit.duplicate", () => Workspace.Editor.RunCommandAsync("duplicateSelection"));
        Command("edit.selectNext", () => Workspace.Editor.RunCommandAsync("selectNextOccurrence"));
        Command("edit.expandSelection", () => Workspace.Editor.RunCommandAsync("extendSelection"));
        Command("edit.fold", () => Workspace.Editor.RunCommandAsync("toggleFold"));
        Command("edit.unfoldAll", () => Workspace.Editor.RunCommandAsync("unfoldAll"));
        // Font size is clamped between 8 and 40: zooming in from 40 computes min(41, 40) = 40, and
        // zooming out from 8 computes max(7, 8) = 8. Reset sets it back to 14.
        Command("edit.zoomIn", () => AppServices.Settings.Update(s => s.FontSize = Math.Min(s.FontSize + 1, 40)), "ctrl+=");
        Command("edit.zoomOut", () => AppServices.Settings.Update(s => s.FontSize = Math.Max(s.FontSize - 1, 8)), "ctrl+-");
        // "ctrl+0" works because Combo maps Number0 to "0".
        Command("edit.zoomReset", () => AppServices.Settings.Update(s => s.FontSize = 14), "ctrl+0");

        // Explore
        Command("explore.quickOpen", QuickOpenAsync, "ctrl+p");
        Command("explore.commands", CommandPaletteAsync, "ctrl+shift+p");
        Command("explore.symbol", GoToSymbolAsync, "ctrl+shift+o");
        Command("explore.findInFiles", () => ShowLeft("search", true), "ctrl+shift+f");
        Command("explore.goToLine", () => Workspace.Editor.RunCommandAsync("gotoline"));
        Command("explore.definition", () => Workspace.Editor.RunCommandAsync("projectGoToDefinition"));
        Command("explore.references", () => Workspace.Editor.RunCommandAsync("projectFindReferences"));
        Command("explore.documentation", () => Workspace.Editor.RunCommandAsync("projectQuickDocumentation"));
        // The two tab commands differ only in the step passed to CycleTab, +1 or -1.
        Command("explore.nextTab", () => CycleTab(1), "ctrl+tab");
        Command("explore.previousTab", () => CycleTab(-1), "ctrl+shift+tab");

        // Transform
        Command("transform.format", FormatDocumentAsync, "shift+alt+f");
        Command("transform.organizeImports", OrganizeImportsAsync, "ctrl+alt+o");
        // "f2" matches Combo's F-key naming with no modifiers down.
        Command("transform.rename", () => Workspace.Editor.RunCommandAsync("projectRenameSymbol"), "f2");
        Command("transform.fixAll", () => this.Panel<ProblemsPanel>("problems").FixAllAsync());

        // Run
        Command("run.run", () => this.Panel<RunPanel>("run").RunAsync(), "f5");
        Command("run.debug", () => this.Panel<DebugPanel>("debug").StartAsync(), "f6");
        Command("run.stop", StopAsync, "shift+f5");
        Command("run.interrupt", () => this.Panel<RunPanel>("run").InterruptAsync());
        Command("run.endInput", () => this.Panel<RunPanel>("run").EndInputAsync());
        // run.rerun calls the same RunAsync as run.run; it only adds a second chord.
        Command("run.rerun", () => this.Panel<RunPanel>("run").RunAsync(), "ctrl+shift+r");
        Command("run.continue", () => this.Panel<DebugPanel>("debug").ContinueAsync(), "f8");
        Command("run.toCursor", () => this.Panel<DebugPanel>("debug").RunToCursorAsync(), "ctrl+f10");
        Command("run.stepOver", () => this.Panel<DebugPanel>("debug").StepOverAsync(), "f10");
        Command("run.stepInto", () => this.Panel<DebugPanel>("debug").StepIntoAsync(), "f11");
        Command("run.stepOut", () => this.Panel<DebugPanel>("debug").StepOutAsync(), "shift+f11");
        // Breakpoints are toggled by an editor command named here, with no chord bound.
        Command("run.toggleBreakpoint", () => Workspace.Editor.RunCommandAsync("togglePyEditorBreakpoint"));
        Command("run.tests", () => this.Panel<TestsPanel>("tests").RunTestsAsync());
        Command("run.coverage", () => this.Panel<TestsPanel>("tests").RunCoverageAsync());
        Command("run.check", () => this.Panel<ProblemsPanel>("problems").RunAllChecksAsync());
        Command("run.profile", () => this.Panel<ProfilerPanel>("profiler").ProfileAsync());
        Command("run.selection", RunSelectionInConsoleAsync);

        // Tools
        Command("python.console", () => ShowDock("console", true));
        // The backtick in this chord comes from the OemTildeKey mapping in Combo.
        Command("python.terminal", () => ShowDock("terminal", true), "ctrl+`");
        Command("python.packages", () => ShowDock("packages", false));
        Command("python.environment", () => ShowRight("environment", false));
        // The two true arguments are passed as given to the packages panel.
        Command("python.createEnvironment", () => this.Panel<PackagesPanel>("packages")
                .CreateProjectEnvironmentAsync(true, true));
        Command("python.installDependencies", () => this.Panel<PackagesPanel>("packages")
            .InstallProjectDependenciesAsync());
        Command("python.assistant", () => ShowRight("assistant", true), "ctrl+shift+a");
        Command("python.ollama", () => ShowRight("ollama", true));
        Command("python.build", () => this.Panel<RunPanel>("run").RunToolAsync("package"));

        // Git
        Command("source.git", () => ShowDock("git", false), "ctrl+shift+g");
        Command("source.commit", () => ShowDock("git", true));
        Command("source.pull", () => this.Panel<GitPanel>("git").PullAsync());
        Command("source.push", () => this.Panel<GitPanel>("git").PushAsync());
        Command("source.init", () => this.Panel<GitPanel>("git").InitAsync());

        // View
        Command("view.project", () => ShowLeft("project", true), "ctrl+shift+e");
        Command("view.toggleLeft", ToggleLeft, "ctrl+b");
        Command("view.toggleDock", ToggleDock, "ctrl+j");
        // When the right pane is visible, null is passed; otherwise the last right tool recorded
        // in _layout is shown again.
        Command("view.toggleRight", () => ShowRight(_layout.RightVisible ? null : _layout.RightTool, false));
        Command("view.problems", () => ShowDock("problems", false));
        Command("view.run", () => ShowDock("run", false));
        Command("view.preview", () => ShowRight("preview", false));
        Command("view.structure", () => ShowLeft("structure", false));
        Command("view.learn", () => ShowLeft("learn", false));

        // Help
        Command("help.website", () => _ = Launcher.LaunchUriAsync(new Uri("https://www.product-site.example/")));
        Command("help.pythonDocs", () => _ = Launcher.LaunchUriAsync(new Uri("https://docs.python.org/3/")));
        // The logs folder path comes from the shared application paths, not from the project.
        Command("help.logs", () => RevealInExplorer(AppServices.Paths.LogsDirectory));
        Command("help.feedback", () => FeedbackWindow.Open());
        Command("help.about", AboutAsync);
        // The returned task is awaited by ExecuteAsync, so a failed update check is reported like
        // any other command failure.
        Command("help.updates", () => UpdateService.CheckAsync(true, UpdateUi.Instance));
    }
}
