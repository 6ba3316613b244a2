/*
 * Builds the window's menu bar, the project dropdown, and the tool rails and results tabs. Every
 * menu entry made by Item runs a command id through ExecuteAsync when clicked, and the Run to
 * Cursor entry is kept in a field so its enabled state can follow the debug panel's paused state.
 * The rail methods register each button in a per-area dictionary keyed by tool id, with a factory
 * that returns the panel control for that id. Rail clicks read the current _layout state to decide
 * whether to show a tool or hide the one already open. The project dropdown is rebuilt from the
 * recent-project catalog each time ProjectMenu_Opening runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PyEditor.App.Services;
using PyEditor.Core.Projects;
using PyEditor.Desktop;
using PyEditor.Core.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace PyEditor.App;

public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    /// <summary>
    /// Fills the menu bar with nine top-level menus in a fixed order; a null argument in each
    /// MenuOf call marks where a separator goes.
    /// </summary>
    private void BuildMenus()
    {
        // Clearing first means a second call rebuilds the menus instead of appending a duplicate
        // set.
        Menu.Items.Clear();
        // The gesture strings only set KeyboardAcceleratorTextOverride, which changes the shortcut
        // text shown beside the entry; they do not register a keyboard accelerator here.
        Menu.Items.Add(MenuOf(AppText.T("File"), Item(AppText.T("Welcome to Py Editor"), "file.launcher", "Ctrl+Shift+H"), null, Item(AppText.T("New File…"), "file.new", "Ctrl+N"), Item(AppText.T("New Project…"), "file.newProject", "Ctrl+Shift+N"), Item(AppText.T("Open File…"), "file.openFile", "Ctrl+O"), Item(AppText.T("Open Folder…"), "file.openFolder"), null, Item(AppText.T("Save"), "file.save", "Ctrl+S"), Item(AppText.T("Save As…"), "file.saveAs"), Item(AppText.T("Save All"), "file.saveAll", "Ctrl+Shift+S"), Item(AppText.T("Close Editor"), "file.close", "Ctrl+W"), Item(AppText.T("Local History…"), "file.localHistory"), null, Item(AppText.T("Project Settings…"), "file.projectSettings"), Item(AppText.T("Create Project Configuration…"), "file.createConfiguration"), Item(AppText.T("Show in File Explorer"), "file.reveal"), null, Item(AppText.T("Settings…"), "file.settings", "Ctrl+,"), null, Item(AppText.T("Close Window"), "file.closeWindow"), Item(AppText.T("Exit"), "file.quit")));
        Menu.Items.Add(MenuOf(AppText.T("Edit"), Item(AppText.T("Undo"), "edit.undo", "Ctrl+Z"), Item(AppText.T("Redo"), "edit.redo", "Ctrl+Y"), null, Item(AppText.T("Find"), "edit.find", "Ctrl+F"), Item(AppText.T("Replace"), "edit.replace", "Ctrl+H"), Item(AppText.T("Find in Files"), "explore.findInFiles", "Ctrl+Shift+F"), null, Item(AppText.T("Toggle Comment"), "edit.comment", "Ctrl+/"), Item(AppText.T("Duplicate Line or Selection"), "edit.duplicate"), Item(AppText.T("Select Next Occurrence"), "edit.selectNext"), Item(AppText.T("Expand Selection"), "edit.expandSelection"), Item(AppText.T("Toggle Fold"), "edit.fold"), Item(AppText.T("Unfold All"), "edit.unfoldAll"), null, Item(AppText.T("Zoom In"), "edit.zoomIn", "Ctrl+="), Item(AppText.T("Zoom Out"), "edit.zoomOut", "Ctrl+-"), Item(AppText.T("Reset Zoom"), "edit.zoomReset", "Ctrl+0")));
        Menu.Items.Add(MenuOf(AppText.T("Explore"), Item(AppText.T("Quick Open…"), "explore.quickOpen", "Ctrl+P"), Item(AppText.T("Command Palette…"), "explore.commands", "Ctrl+Shift+P"), Item(AppText.T("Go to Symbol…"), "explore.symbol", "Ctrl+Shift+O"), Item(AppText.T("Go to Line…"), "explore.goToLine", "Ctrl+L"), null, Item(AppText.T("Go to Definition"), "explore.definition", "F12"), Item(AppText.T("Find References"), "explore.references", "Shift+F12"), Item(AppText.T("Quick Documentation"), "explore.documentation", "F1"), null, Item(AppText.T("Next Editor"), "explore.nextTab", "Ctrl+Tab"), Item(AppText.T("Previous Editor"), "explore.previousTab", "Ctrl+Shift+Tab")));
        Menu.Items.Add(MenuOf(AppText.T("Transform"), Item(AppText.T("Format Document"), "transform.format", "Shift+Alt+F"), Item(AppText.T("Organize Imports"), "transform.organizeImports", "Ctrl+Alt+O"), Item(AppText.T("Rename Symbol…"), "transform.rename", "F2"), null, Item(AppText.T("Fix All Auto-Fixable Problems"), "transform.fixAll")));
        // The "run.toCursor" entry built here is the one Item stores in _runToCursorMenu, so it
        // starts disabled unless the debugger is already paused.
        Menu.Items.Add(MenuOf(AppText.T("Execute"), Item(AppText.T("Run"), "run.run", "F5"), Item(AppText.T("Debug"), "run.debug", "F6"), Item(AppText.T("Stop"), "run.stop", "Shift+F5"), Item(AppText.T("Interrupt"), "run.interrupt"), Item(AppText.T("End Input"), "run.endInput"), Item(AppText.T("Rerun"), "run.rerun", "Ctrl+Shift+R"), Item(AppText.T("Run Selection in Console"), "run.selection"), null, Item(AppText.T("Continue"), "run.continue", "F8"), Item(AppText.T("Run to Cursor"), "run.toCursor", "Ctrl+F10"), Item(AppText.T("Step Over"), "run.stepOver", "F10"), Item(AppText.T("Step Into"), "run.stepInto", "F11"), Item(AppText.T("Step Out"), "run.stepOut", "Shift+F11"), Item(AppText.T("Toggle Breakpoint"), "run.toggleBreakpoint", "F9"), null, Item(AppText.T("Run Tests"), "run.tests"), Item(AppText.T("Run Tests with Coverage"), "run.coverage"), Item(AppText.T("Profile"), "run.profile"), Item(AppText.T("Check Project"), "run.check")));
        // The "Python" title is passed as a literal, while the other top-level titles go through
        // AppText.
        Menu.Items.Add(MenuOf("Python", Item(AppText.T("AI Assistant"), "python.assistant", "Ctrl+Shift+A"), Item(AppText.T("Ollama Models"), "python.ollama"), Item(AppText.T("Python Console"), "python.console"), Item(AppText.T("Terminal"), "python.terminal", "Ctrl+`"), null, Item(AppText.T("Packages"), "python.packages"), Item(AppText.T("Project Environment"), "python.environment"), Item(AppText.T("Create Project Environment (.venv)"), "python.createEnvironment"), Item(AppText.T("Install Project Dependencies"), "python.installDependencies"), Item(AppText.T("Build Distribution"), "python.build")));
        Menu.Items.Add(MenuOf(AppText.C("Source", "Git menu"), Item(AppText.T("Working Tree and Commit"), "source.commit", "Ctrl+Shift+G"), Item(AppText.T("Pull"), "source.pull"), Item(AppText.T("Push"), "source.push"), null, Item(AppText.T("Initialize Repository"), "source.init")));
        Menu.Items.Add(MenuOf(AppText.T("View"), Item(AppText.T("Project"), "view.project", "Ctrl+Shift+E"), Item(AppText.T("Code Structure"), "view.structure"), Item(AppText.T("Learn"), "view.learn"), null, Item(AppText.T("Toggle Side Panel"), "view.toggleLeft", "Ctrl+B"), Item(AppText.T("Toggle Results"), "view.toggleDock", "Ctrl+J"), Item(AppText.T("Toggle Companion Panel"), "view.toggleRight"), null, Item(AppText.T("Run Output"), "view.run"), Item(AppText.T("Diagnostics"), "view.problems"), Item(AppText.T("Preview"), "view.preview")));
        // The help menu is built first and added last so that an entry can be inserted by
        // position.
        var help = MenuOf(AppText.T("Help"), Item(AppText.T("Py Editor Website"), "help.website"), Item(AppText.T("Python Documentation"), "help.pythonDocs"), Item(AppText.T("Show Logs"), "help.logs"), Item(AppText.T("Send Product Feedback…"), "help.feedback"), null, Item(AppText.T("About Py Editor"), "help.about"));
        // MenuOf yields website(0), Python docs(1), logs(2), feedback(3), separator(4), about(5);
        // inserting at 4 places Check for Updates after feedback and before the separator.
        help.Items.Insert(4, Item(AppText.T("Check for Updates…"), "help.updates"));
        Menu.Items.Add(help);
    }

    /// <summary>
    /// Wraps the given entries in a top-level menu and turns each null entry into a
    /// MenuFlyoutSeparator, so callers can mark group breaks inline.
    /// </summary>
    private static MenuBarItem MenuOf(string title, params MenuFlyoutItemBase[] items)
    {
        var m = new MenuBarItem { Title = title };
        foreach (var item in items)
            m.Items.Add(item ?? new MenuFlyoutSeparator());
        return m;
    }

    /// <summary>Display labels of the project menu, in order.</summary>
    public IReadOnlyList<string> ShowProjectMenu()
    {
        // The flyout opens under the project button, and the labels are read from whatever items
        // the flyout holds once ShowAt returns.
        ProjectMenu.ShowAt(ProjectButton);
        // Any entry that is not a MenuFlyoutItem, such as a separator, is reported as "—" so
        // positions in the returned list still match the flyout.
        return ProjectMenu.Items.Select(i => i is MenuFlyoutItem mi ? mi.Text : "—").ToList();
    }

    /// <summary>
    /// Rebuilds the project dropdown from scratch: launcher entry, up to eight recent projects,
    /// Clear Recent Projects, then the new, open and settings commands.
    /// </summary>
    private void ProjectMenu_Opening(object? sender, object e)
    {
        ProjectMenu.Items.Clear();
        ProjectMenu.Items.Add(Item(AppText.T("Welcome to Py Editor"), "file.launcher", "Ctrl+Shift+H"));
        // Both sides of the current-project test are normalised with GetFullPath and compared with
        // OrdinalIgnoreCase, so "C:\Proj\App" and "c:\proj\app" count as the same project and it
        // is left out.
        string current = Path.GetFullPath(Workspace.Project.Root);
        // Unopened starter projects and records for which OpeningError returns a non-null value
        // are also skipped; Take(8) applies after this filtering.
        var recent = AppServices.Catalog.RecentProjects
            .Where(r => !r.IsUnopenedStarter && ProjectPaths.OpeningError(r.LastKnownPath, true) == null
                && !string.Equals(Path.GetFullPath(r.LastKnownPath), current, StringComparison.OrdinalIgnoreCase))
            .Take(8).ToList();
        // When nothing survives the filter, no separator or recent entries are added, and the
        // launcher is followed directly by Clear Recent Projects.
        if (recent.Count > 0)
        {
            ProjectMenu.Items.Add(new MenuFlyoutSeparator());
            // The titles list is read by the same index as recent, so it must hold one title per
            // record in the same order.
            var titles = ProjectCatalog.RecentMenuTitles(recent);
            for (int index = 0; index < recent.Count; index++)
            {
                var record = recent[index];
                var item = new MenuFlyoutItem
                {
                    Text = titles[index],
                    Icon = new FontIcon { Glyph = "\uE8B7" }
                };
                // The tooltip shows the full stored path, because the visible title may not
                // include it.
                ToolTipService.SetToolTip(item, record.LastKnownPath);
                string path = record.LastKnownPath;
                // Each click handler captures its own path string, so it opens the project as it
                // was when the menu was built, even if the catalog changes later.
                item.Click += (_, _) => WindowManager.OpenProject(path);
                ProjectMenu.Items.Add(item);
            }
        }
        // The enabled state uses the unfiltered RecentProjects count, so the entry stays enabled
        // even when every recent record was hidden, for example when the only one is the current
        // project.
        var clear = new MenuFlyoutItem { Text = AppText.T("Clear Recent Projects"), IsEnabled = AppServices.Catalog.RecentProjects.Count > 0 };
        ToolTipService.SetToolTip(clear, AppText.T("Remove the recent project list without deleting project files."));
        clear.Click += (_, _) => AppServices.Catalog.ClearRecent();
        ProjectMenu.Items.Add(clear);
        ProjectMenu.Items.Add(new MenuFlyoutSeparator());
        ProjectMenu.Items.Add(Item(AppText.T("New Project…"), "file.newProject", "Ctrl+Shift+N"));
        ProjectMenu.Items.Add(Item(AppText.T("Open Folder…"), "file.openFolder"));
        ProjectMenu.Items.Add(Item(AppText.T("Project Settings…"), "file.projectSettings"));
    }

    /// <summary>
    /// True only when a panel is registered under "debug" and reports IsPaused; before that panel
    /// exists this is false, and the cast expects the "debug" entry to be a DebugPanel.
    /// </summary>
    private bool DebuggerPaused
        => _panels.TryGetValue("debug", out var t) && ((Panels.DebugPanel)t).IsPaused;

    /// <summary>Enable Run to Cursor only while execution is actually paused.</summary>
    public void UpdateDebuggerCommands()
    {
        // The field is null until BuildMenus has created the Run to Cursor entry, so calls made
        // earlier do nothing.
        if (_runToCursorMenu != null) _runToCursorMenu.IsEnabled = DebuggerPaused;
    }

    /// <summary>
    /// Creates one menu entry whose click runs the named command; the optional gesture is display
    /// text only.
    /// </summary>
    private MenuFlyoutItem Item(string text, string command, string? gesture = null)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (gesture != null) item.KeyboardAcceleratorTextOverride = gesture;
        // The task from ExecuteAsync is discarded, so the click handler returns without waiting
        // for the command to finish.
        item.Click += (_, _) => _ = ExecuteAsync(command);
        // When menus are rebuilt, the field is replaced with the newest Run to Cursor entry, so
        // UpdateDebuggerCommands acts on that entry.
        if (command == "run.toCursor")
        {
            _runToCursorMenu = item;
            item.IsEnabled = DebuggerPaused;
        }
        return item;
    }

    /// <summary>
    /// The order of the calls sets the order of buttons on each rail; the left rail holds
    /// side-panel tools and results shortcuts, split into groups by thin borders.
    /// </summary>
    private void BuildRails()
    {
        AddLeft("project", "\uE8B7", AppText.T("Project"), "Ctrl+Shift+E", () => new Panels.ProjectTreePanel(this));
        AddLeft("search", "\uE721", AppText.T("Search"), "Ctrl+Shift+F", () => new Panels.SearchPanel(this));
        AddLeft("structure", "\uE8FD", AppText.T("Code Structure"), null, () => new Panels.StructurePanel(this));
        AddLeft("pins", "\uE718", AppText.T("Pins"), null, () => new Panels.PinsPanel(this));
        // A 24-pixel-wide, one-pixel-high border in the theme's border brush separates the
        // side-panel tools from the results shortcuts.
        LeftRail.Children.Add(new Border { Height = 1, Width = 24, Background = ThemeService.Brush("PyBorderBrush"), Margin = new Thickness(0, 6, 0, 6) });
        AddDockRail("run", "\uE768", AppText.T("Run"));
        AddDockRail("problems", "\uE7BA", AppText.T("Diagnostics"));
        AddDockRail("console", "\uE756", AppText.T("Python Console"));
        AddDockRail("terminal", "\uE7FC", AppText.T("Terminal"), "Ctrl+`");
        LeftRail.Children.Add(new Border { Height = 1, Width = 24, Background = ThemeService.Brush("PyBorderBrush"), Margin = new Thickness(0, 6, 0, 6) });
        AddDockRail("git", "\uE8AB", AppText.T("Source Control"));
        AddDockRail("packages", "\uE7B8", AppText.T("Packages"));
        // Learn is added after the second divider, so it appears at the bottom of the left rail
        // even though it opens in the side panel.
        AddLeft("learn", "\uE7BE", AppText.T("Learn"), null, () => new Panels.LearnPanel(this));

        // Each dock id also used by AddDockRail ("run", "problems", "console", "terminal", "git",
        // "packages") links a rail button to its tab; "debug", "tests" and "profiler" appear only
        // as tabs.
        AddDock("run", AppText.T("Run"), () => new Panels.RunPanel(this));
        AddDock("debug", AppText.T("Debug"), () => new Panels.DebugPanel(this));
        AddDock("console", AppText.T("Console"), () => new Panels.ConsolePanel(this));
        AddDock("terminal", AppText.T("Terminal"), () => new Panels.TerminalPanel(this));
        AddDock("problems", AppText.T("Diagnostics"), () => new Panels.ProblemsPanel(this));
        AddDock("tests", AppText.T("Tests"), () => new Panels.TestsPanel(this));
        AddDock("profiler", AppText.T("Profiler"), () => new Panels.ProfilerPanel(this));
        AddDock("git", "Git", () => new Panels.GitPanel(this));
        AddDock("packages", AppText.T("Packages"), () => new Panels.PackagesPanel(this));

        AddRight("assistant", "\uE99A", AppText.T("AI Assistant"), "Ctrl+Shift+A", () => new Panels.AssistantPanel(this));
        AddRight("ollama", "\uE950", AppText.T("Ollama Models"), null, () => new Panels.OllamaPanel(this));
        AddRight("environment", "\uE9F5", AppText.T("Project Environment"), null, () => new Panels.EnvironmentPanel(this));
        AddRight("preview", "\uE7B3", AppText.T("Preview"), null, () => new Panels.PreviewPanel(this));
        // The feedback button is not a selection tool and is stored in no dictionary; a click
        // opens the feedback window instead of showing a panel.
        var feedback = new PyEditor.App.Controls.RailButton("feedback", "\uED15", AppText.T("Product Feedback"), null) { IsSelectionTool = false };
        feedback.UseAccent();
        ToolTipService.SetToolTip(feedback, AppText.T("Send feedback or report a problem with Py Editor."));
        feedback.Click += (_, _) => Views.FeedbackWindow.Open();
        RightRailFooter.Children.Add(feedback);
    }

    private void AddLeft(string id, string glyph, string title, string? shortcut, Func<UserControl> create)
    {
        var b = new PyEditor.App.Controls.RailButton(id, glyph, title, shortcut);
        // Clicking the tool that is already open in a visible side panel passes null, which hides
        // it; any other click shows that tool.
        b.Click += (_, _) => ShowLeft(_layout.LeftVisible && _layout.LeftTool == id ? null : id);
        // Assignment by key means a second registration with the same id replaces the first button
        // and factory in the dictionary, while both buttons stay on the rail.
        _leftTools[id] = (b, create);
        LeftRail.Children.Add(b);
    }

    private void AddDockRail(string id, string glyph, string title, string? shortcut = null)
    {
        // The button id gets a "dock." prefix while the dictionary key stays bare, so "run"
        // becomes button "dock.run" stored under "run".
        var b = new PyEditor.App.Controls.RailButton("dock." + id, glyph, title, shortcut);
        // When the results area is visible and already showing this tool, a click calls ToggleDock
        // to close it; otherwise ShowDock switches to this tool.
        b.Click += (_, _) => { if (_layout.BottomVisible && _layout.BottomTool == id) ToggleDock(); else ShowDock(id); };
        _dockRailButtons[id] = b;
        LeftRail.Children.Add(b);
    }

    private void AddRight(string id, string glyph, string title, string? shortcut, Func<UserControl> create)
    {
        var b = new PyEditor.App.Controls.RailButton(id, glyph, title, shortcut);
        b.Click += (_, _) => ShowRight(_layout.RightVisible && _layout.RightTool == id ? null : id);
        _rightTools[id] = (b, create);
        RightRail.Children.Add(b);
    }

    /// <summary>
    /// Adds a results tab button; unlike the rail buttons, a click always calls ShowDock, and
    /// deselecting the tab goes through ToggleDock.
    /// </summary>
    private void AddDock(string id, string title, Func<UserControl> create)
    {
        var b = new PyEditor.App.Controls.SelectableToolButton
        {
            Content = title,
            Style = (Style)Application.Current.Resources["PyToolbarButton"],
            Padding = new Thickness(10, 3, 10, 3),
            DeselectRequested = ToggleDock,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, title);
        // The automation id gets a "results." prefix, so the "run" tab is exposed to UI automation
        // as "results.run".
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(b, "results." + id);
        b.Click += (_, _) => ShowDock(id);
        // The factory stored here is the one paired with the tab; the rail button added by
        // AddDockRail for the same id keeps no factory.
        _dockTools[id] = (b, create);
        DockTabs.Children.Add(b);
    }
}
