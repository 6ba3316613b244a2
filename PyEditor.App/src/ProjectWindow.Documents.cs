/*
 * Keeps the window's chrome in step with the `WorkspaceModel` and routes tab, menu and button
 * actions back to the workspace, `WindowManager` or the dock panels. `OnDocumentsChanged` mirrors
 * `Workspace.Documents` into `TabView` items and records each pairing in `_tabItems`, which every
 * tab handler consults; a document is subscribed to `PropertyChanged` only while it has an entry
 * there. `OnWorkspaceChanged` and `OnDocumentPropertyChanged` refresh the title, status bar,
 * missing-file and missing-project bars and run configurations as the model changes. The
 * `_reorderingTabs` and `_updatingConfigurations` flags keep selection handlers from acting while
 * the controls are changed here. File commands gather input through `Dialogs`, then hand paths to
 * `Workspace` or `WindowManager`.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Panels;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.App.Views.Settings;
using PyEditor.Core.Debugging;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Git;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Desktop;
using Windows.System;
using Path = System.IO.Path;

namespace PyEditor.App;

/// <summary>
/// <see cref="ProjectWindow"/> is a project's surface, one project per window.
///
/// Everything hangs off one <see cref="WorkspaceModel"/>: the documents being edited,
/// the one shown, the interpreter, Git, the editor that works. The window is the arrangement
/// around them — tool buttons, the menus, the dock panels.
/// </summary>
public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    // ── Documents ──────────────────────────────────────────────────────

    private void OnDocumentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Move keeps the same documents, so no tab is added or removed; returning here also
        // means the tab order is not resynced to the new position.
        if (e.Action == NotifyCollectionChangedAction.Move)
            return;

        // Remove tabs for closed documents.
        foreach (var doc in _tabItems.Keys.Except(Workspace.Documents).ToList())
        {
            // The keys were copied with `ToList` because this loop removes entries from
            // `_tabItems`. Unsubscribing pairs with the subscription made when the tab was
            // created, so a closed document no longer touches a tab that is gone.
            Tabs.TabItems.Remove(_tabItems[doc]);
            doc.PropertyChanged -= OnDocumentPropertyChanged;
            _tabItems.Remove(doc);
        }

        // Add tabs for new ones, in the workspace's order.
        for (int i = 0; i < Workspace.Documents.Count; i++)
        {
            var doc = Workspace.Documents[i];
            // Documents that already have a tab are skipped, so existing tabs keep their item and
            // their place.
            if (_tabItems.TryGetValue(doc, out _))
                continue;
            var item = new TabViewItem
            {
                Header = new TextBlock { Text = doc.Title, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
                                          VerticalAlignment = VerticalAlignment.Center },
                Tag = doc,
                IconSource = new FontIconSource { Glyph = Ui.FileGlyph(doc.Path), FontSize = 12 },
            };
            ToolTipService.SetToolTip(item, doc.Path);
            item.ContextFlyout = TabMenu(doc);
            doc.PropertyChanged += OnDocumentPropertyChanged;
            _tabItems[doc] = item;
            // `Insert` throws when the index is past the end, so the index is clamped. For
            // example, with 2 tabs and i = 3 the new tab is appended at index 2.
            Tabs.TabItems.Insert(Math.Min(i, Tabs.TabItems.Count), item);
        }

        // The tab strip is hidden while nothing is open; the open-files button and its count
        // follow the same collection.
        Tabs.Visibility = Workspace.Documents.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OpenFilesButton.IsEnabled = Workspace.Documents.Count > 0;
        ToolTipService.SetToolTip(OpenFilesButton, AppText.F($"Open files ({Workspace.Documents.Count})"));
        UpdateEditorStatusVisibility();
        UpdateTitle();
    }

    /// <summary>Right-clicking a tab only needs to reach back to its own document and this window.</summary>
    private MenuFlyout TabMenu(EditorDocument document)
    {
        // Each item's closure captures this tab's document, so the actions apply to the
        // right-clicked tab rather than to whichever document is selected.
        var menu = new MenuFlyout();
        Add(AppText.T("Save As…"), async () =>
        {
            // `SaveAsAsync` works on the selected document, so this tab's document is selected
            // first and the save waits for that to finish.
            await Workspace.SelectAsync(document, null, 1);
            await SaveAsAsync();
        });
        Add(AppText.T("Close"), () => Workspace.CloseAsync(document));
        Add(AppText.T("Close Others"), () => CloseOtherDocumentsAsync(document));
        Add(AppText.T("Close All"), () => CloseAllDocumentsAsync());
        menu.Items.Add(new MenuFlyoutSeparator());
        // These lambdas have nothing to await; marking them `async` just makes them fit the
        // `Func<Task>` that `Add` takes.
        Add(AppText.T("Copy Path"), async () => CopyText(document.Path));
        Add(AppText.T("Copy Relative Path"), async () => CopyText(ProjectPaths.Relative(document.Path, Workspace.Project.Root)));
        // The folder is launched only when the file still exists on disk, and the launch is not
        // awaited.
        Add(AppText.T("Show in File Explorer"), async () => { if (File.Exists(document.Path)) _ = Launcher.LaunchFolderPathAsync(Path.GetDirectoryName(document.Path)!); });
        Add(AppText.T("Pin"), async () => Panel<PinsPanel>("pins").Pin(document.Path));
        Add(AppText.T("Local History…"), () => Dialogs.ShowAsync(new LocalHistoryDialog(Workspace, document), Content.XamlRoot));
        void Add(string text, Func<Task> run)
        {
            var item = new MenuFlyoutItem { Text = text };
            // The click handler awaits the action, so each menu item runs one command to
            // completion on the UI thread.
            item.Click += async (_, _) => await run();
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Any property change refreshes the header, tooltip, window title and missing-file bar; the
    /// property name is not checked.
    /// </summary>
    private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from documents without a tab are ignored, which covers a late event from a
        // document whose tab was just removed.
        if (sender is not EditorDocument doc || !_tabItems.TryGetValue(doc, out var item))
            return;
        if (item.Header is TextBlock text) text.Text = doc.Title;
        ToolTipService.SetToolTip(item, doc.Path);
        UpdateTitle();
        UpdateMissingFileNotice();
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the property names listed below are handled; any other change is ignored.
        switch (e.PropertyName)
        {
            case nameof(WorkspaceModel.ProjectFolderMissing):
                MissingProjectBar.IsOpen = Workspace.ProjectFolderMissing;
                MissingProjectBar.Message = ProjectLocation.MissingMessage;
                break;
            case nameof(WorkspaceModel.Selected):
                UpdateEditorStatusVisibility();
                UpdateMissingFileNotice();
                // The tab is set only when it differs from the current one.
                // `Tabs_SelectionChanged` checks that the document differs too, so the two
                // handlers do not call back into each other.
                if (Workspace.Selected is { } current && _tabItems.TryGetValue(current, out var item)
                    && !ReferenceEquals(Tabs.SelectedItem, item))
                    Tabs.SelectedItem = item;
                UpdateTitle();
                UpdateRunConfigurations();
                // Opening a notebook brings up the right-side preview tool unless it is already
                // showing; `focus: false` leaves focus in the editor.
                if (Workspace.Selected?.Path.EndsWith(".ipynb", StringComparison.OrdinalIgnoreCase) == true
                    && (!_layout.RightVisible || _layout.RightTool != "preview"))
                    ShowRight("preview", focus: false);
                ApplyLayout();
                break;
            case nameof(WorkspaceModel.Interpreter):
                UpdateInterpreterStatus();
                break;
            case nameof(WorkspaceModel.GitStatus):
                {
                    var status = Workspace.GitStatus;
                    // The branch button is hidden when there is no branch. With one, the text
                    // reads for example "main · 3" for three changes, or just "main" with none.
                    BranchButton.Visibility = status.Branch == null ? Visibility.Collapsed : Visibility.Visible;
                    BranchText.Text = status.Branch + (status.Changes.Count > 0 ? $" · {status.Changes.Count}" : "");
                    break;
                }
            case nameof(WorkspaceModel.StatusText):
                StatusMessage.Text = Workspace.StatusText;
                break;
        }
    }

    private async void MissingProjectLocate_Click(object sender, RoutedEventArgs e)
    {
        if (await Dialogs.PickFolderAsync(this) is { } root)
            await LocateMissingProjectAsync(root);
    }

    /// <summary>
    /// Opens the located folder as a project; once that has a window, this one is given up for it.
    /// </summary>
    public async Task LocateMissingProjectAsync(string folder)
    {
        // This window closes only when the project opened and `TryCloseAsync` agreed. The order
        // means the new window exists before this one goes.
        if (WindowManager.OpenProject(folder) is not null && await TryCloseAsync())
            Close();
    }

    /// <summary>
    /// A new anonymous snapshot is built on every read, pairing this window's project and bar state
    /// with the roots of all open project windows.
    /// </summary>
    public object ProjectLocationState => new
    {
        RestoredFrom = Workspace.Project.Root,
        Instance = Workspace.Project.InstanceId,
        Missing = Workspace.ProjectFolderMissing,
        BarOpen = MissingProjectBar.IsOpen,
        BarTitle = MissingProjectBar.Title,
        BarMessage = MissingProjectBar.Message,
        Open = WindowManager.OpenProjects
            .Select(window => window.Workspace.Project.Root)
            .ToArray(),
    };

    private async void MissingProjectClose_Click(object sender, RoutedEventArgs e)
    {
        if (await TryCloseAsync())
            Close();
    }

    /// <summary>
    /// Shows the bar while the active file is missing on disk, and hides it otherwise.
    /// </summary>
    private void UpdateMissingFileNotice()
    {
        // The bar opens only when a document is selected and marked missing; with no selection or
        // a present file it closes and its message is cleared.
        MissingFileBar.IsOpen = Workspace.Selected?.IsMissing == true;
        MissingFileBar.Message = Workspace.Selected is { IsMissing: true } missing
            ? AppText.F($"{missing.Name} was moved or deleted outside Py Editor. Its loaded text is kept. Save to recreate it, use Save As…, or close the file.")
            : "";
    }

    private async void MissingFileSaveAs_Click(object sender, RoutedEventArgs e) => await SaveAsAsync();

    private async void MissingFileClose_Click(object sender, RoutedEventArgs e)
    {
        if (Workspace.Selected is { } document)
            await Workspace.CloseAsync(document);
    }

    private void UpdateTitle()
    {
        var document = Workspace.Selected;
        // Example: a dirty "main.py" in project "demo" gives "● main.py — demo — Py Editor"; with
        // nothing selected it gives "demo — Py Editor".
        Title = document is null
            ? AppText.F($"{Workspace.Project.Name} — Py Editor")
            : AppText.F($"{(document.IsDirty ? "● " : "")}{document.Name} — {Workspace.Project.Name} — Py Editor");
    }

    // ── Tabs ───────────────────────────────────────────────────────────

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by reordering tabs are not treated as the user picking a
        // document.
        if (_reorderingTabs) return;
        if (Tabs.SelectedItem is TabViewItem { Tag: EditorDocument document } && Workspace.Selected != document)
            await Workspace.SelectAsync(document);
    }

    private async void Tabs_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        // The tab is not removed here. `OnDocumentsChanged` removes tabs whose documents are no
        // longer in `Workspace.Documents`.
        if (args.Tab.Tag is EditorDocument document)
            await Workspace.CloseAsync(document);
    }

    private async Task CloseTabAsync()
    {
        // With no document selected, the close command closes the window instead.
        if (Workspace.Selected is { } document) await Workspace.CloseAsync(document);
        else await CloseWindowAsync();
    }

    private async Task CycleTab(int step)
    {
        // Fewer than two documents leaves nothing to cycle to.
        if (Workspace.Documents.Count < 2 || Workspace.Selected is null)
            return;
        var index = Workspace.Documents.IndexOf(Workspace.Selected);
        // Adding `Count` keeps the value non-negative for a backward step, so the index wraps both
        // ways. With 4 documents, index 0 and step −1 give (0 − 1 + 4) % 4 = 3; index 3 and step
        // +1 give 0.
        var next = (index + step + Workspace.Documents.Count) % Workspace.Documents.Count;
        await Workspace.SelectAsync(Workspace.Documents[next]);
    }

    // ── Editor status (encoding / line ending display) ──────────────────

    private bool UpdateEditorStatusVisibility()
    {
        var doc = Workspace.Selected;
        // A null selection fails the pattern, so the cursor, indent and encoding fields are also
        // hidden when nothing is open.
        var editable = doc is { IsImage: false, IsPreviewOnly: false };
        IndentStatus.Visibility = EncodingStatus.Visibility = CursorStatus.Visibility =
            editable ? Visibility.Visible : Visibility.Collapsed;
        if (!editable)
            CursorStatus.Text = IndentStatus.Text = EncodingStatus.Text = "";
        return editable;
    }

    private void UpdateInterpreterStatus()
    {
        var resolution = Workspace.Interpreter;
        InterpreterText.Text = resolution.Description;
        InterpreterDot.Fill = ThemeService.Brush(resolution.IsAvailable ? "PySuccessBrush" : "PyErrorBrush");
        // The tooltip shows the interpreter's problem when there is one, otherwise the executable
        // path.
        ToolTipService.SetToolTip(InterpreterStatus, resolution.Problem ?? resolution.Executable);
    }

    /// <summary>Problems counts live wherever diagnostics run, which is not always this window's own thread.</summary>
    private void UpdateProblemCounts()
    {
        // `TryEnqueue` moves the counting onto this window's UI thread, because the controls may
        // only be touched there.
        DispatcherQueue.TryEnqueue(() =>
        {
            var problems = Workspace.Problems;
            ErrorCount.Text = problems.Count(p => p.Severity == DiagnosticSeverity.Error).ToString();
            WarningCount.Text = problems.Count(p => p.Severity == DiagnosticSeverity.Warning).ToString();
            if (_dockRailButtons.TryGetValue("problems", out var railButton))
                railButton.Badge = problems.Count(p => p.Severity == DiagnosticSeverity.Error);
        });
    }

    private void ProblemsStatus_Click(object sender, RoutedEventArgs e) => ShowDock("problems");
    private void InterpreterStatus_Click(object sender, RoutedEventArgs e) => _ = ProjectSettingsAsync();
    private void BranchButton_Click(object sender, RoutedEventArgs e) => ShowDock("git");

    // ── Run controls ──────────────────────────────────────────────────

    public void UpdateRunConfigurations()
    {
        // One combo item per configuration. The current-editor configuration is labelled with the
        // selected file, for example "Current File: main.py".
        var entries = Workspace.Project.State.RunConfigurations.Select(c => new ComboBoxItem
        {
            Content = c.IsCurrentEditor ? AppText.F($"Current File{(Workspace.Selected is { } d ? ": " + d.Name : "")}") : c.Name,
            Tag = c.Id,
        }).ToList();
        // The "__edit" entry is always last and is a command, not a configuration.
        entries.Add(new ComboBoxItem { Content = AppText.T("Edit Configurations…"), Tag = "__edit" });
        // While the list is rebuilt the flag stops `RunConfigurationBox_SelectionChanged` from
        // saving a selection.
        _updatingConfigurations = true;
        RunConfigurationBox.ItemsSource = entries;
        // When the saved id matches no entry, the first entry is selected; with no configurations
        // at all that is the edit entry.
        RunConfigurationBox.SelectedItem = entries.FirstOrDefault(i => (string)i.Tag == Workspace.Project.State.SelectedRunConfigurationId) ?? entries[0];
        _updatingConfigurations = false;
    }

    private async void RunConfigurationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingConfigurations || RunConfigurationBox.SelectedItem is not ComboBoxItem { Tag: string value })
            return;
        if (value == "__edit")
        {
            // Rebuilding first puts the selection back on the saved configuration, so the box does
            // not stay on "Edit Configurations…" while the dialog opens at the run-configuration
            // section.
            UpdateRunConfigurations();
            await ProjectSettingsAsync(runConfigurations: true);
            return;
        }
        // The choice is saved to the project at once.
        Workspace.Project.State.SelectedRunConfigurationId = value;
        Workspace.Project.Save();
    }

    public void SetRunning(bool running)
    {
        // Stop stays enabled while a run is going or the debug panel has an active session.
        StopButton.IsEnabled = running || this.Panel<DebugPanel>("debug").IsActive;
        StopIcon.Foreground = StopButton.IsEnabled
            ? ThemeService.Brush("PyErrorBrush")
            : (Brush)Application.Current.Resources["ButtonForegroundDisabled"];
        RunButton.IsEnabled = true;
    }

    private void RunButton_Click(object sender, RoutedEventArgs e) => _ = ExecuteAsync("run.run");
    private void DebugButton_Click(object sender, RoutedEventArgs e) => _ = ExecuteAsync("run.debug");
    private void StopButton_Click(object sender, RoutedEventArgs e) => _ = ExecuteAsync("run.stop");
    private void SettingsButton_Click(object sender, RoutedEventArgs e) => _ = ExecuteAsync("file.settings");

    private async Task StopAsync()
    {
        // Only panels already in `_panels` are stopped; the debug session is stopped only when it
        // is active, and the run panel is always asked to stop.
        if (_panels.TryGetValue("debug", out var debugPanel) && ((DebugPanel)debugPanel).IsActive)
            await ((DebugPanel)debugPanel).StopAsync();
        if (_panels.TryGetValue("run", out var runPanel))
            await ((RunPanel)runPanel).StopAsync();
    }

    // ── File commands ─────────────────────────────────────────────────

    private async Task NewFileAsync()
    {
        // The new file goes next to the selected document, or in the project root when none is
        // selected. The project tree's selected directory overrides both when that panel exists.
        var directory = Workspace.Selected is { } selected ? Path.GetDirectoryName(selected.Path)! : Workspace.Project.Root;
        if (_panels.TryGetValue("project", out var tree))
            directory = ((ProjectTreePanel)tree).SelectedDirectory ?? directory;

        var name = await Dialogs.PromptAsync(
            Content.XamlRoot, AppText.T("New File"),
            AppText.F($"Name (in {ProjectPaths.Relative(directory, Workspace.Project.Root)})"),
            "untitled.py", AppText.T("Create"),
            n => n.IndexOfAny(Path.GetInvalidFileNameChars().Where(c => c != '\\' && c != '/').ToArray()) >= 0
                ? AppText.T("That name contains characters Windows does not allow.") : null);
        // A null name means the prompt was cancelled.
        if (name is null)
            return;

        var path = Workspace.CreateFile(directory, name);
        await Workspace.OpenFileAsync(path);
    }

    private async Task OpenFileAsync()
    {
        var path = await Dialogs.PickFileAsync(this);
        // The picked file is handed to `WindowManager` rather than opened in this workspace
        // directly.
        if (path is not null)
            WindowManager.OpenFile(path);
    }

    /// <summary>Opens a folder as a project.</summary>
    private async Task OpenFolderAsync()
    {
        if (await Dialogs.PickFolderAsync(this) is { } root)
            WindowManager.OpenProject(root);
    }

    private async Task LocalHistoryAsync()
    {
        // Images have no local history, so they are skipped.
        if (Workspace.Selected is { IsImage: false } document)
            await Dialogs.ShowAsync(new LocalHistoryDialog(Workspace, document), Content.XamlRoot);
    }

    /// <summary>App-level configuration, one shared window — see <see cref="SettingsWindow"/>.</summary>
    private Task SettingsAsync()
    {
        SettingsWindow.Show(null);
        // Showing the settings window has nothing to await, so an already-completed task is
        // returned.
        return Task.CompletedTask;
    }

    /// <summary>Interpreter, environment and run configurations — this project's own settings.</summary>
    public async Task ProjectSettingsAsync() => await ProjectSettingsAsync(false);
    private async Task ProjectSettingsAsync(bool runConfigurations)
    {
        await Dialogs.ShowAsync(new ProjectSettingsDialog(this, Workspace, runConfigurations), Content.XamlRoot);
        // After the dialog closes, the project is saved and everything derived from its settings
        // is refreshed. That means the interpreter, the run list, any existing environment and
        // packages panels (the packages refresh is not awaited), and finally the dependency check.
        Workspace.Project.Save();
        Workspace.RefreshInterpreter();
        UpdateRunConfigurations();
        if (_panels.TryGetValue("environment", out var env)) ((EnvironmentPanel)env).Refresh();
        if (_panels.TryGetValue("packages", out var packages)) _ = ((PackagesPanel)packages).RefreshAsync();
        await CheckDependenciesAsync();
    }

    private async Task CreateConfigurationAsync()
    {
        var project = Workspace.Project;
        // With no shared configuration, `replacing` stays false; with one, it is true only if the
        // user confirms. The returned path is opened in either case.
        var replacing = Workspace.Project.HasSharedConfiguration;
        if (replacing)
            replacing = await Dialogs.ConfirmAsync(Content.XamlRoot, AppText.T("Replace project configuration?"),
                AppText.T(".pyeditor/project.json already exists. Replace it with the current settings?"),
                AppText.T("Replace"), false);
        var path = project.CreateSharedConfiguration(replacing);
        await Workspace.OpenFileAsync(path);
    }

    private async Task QuickOpenAsync()
    {
        if (await QuickOpenDialog.PickFileAsync(Content.XamlRoot, Workspace.Project.Root) is { } path)
            await Workspace.OpenFileAsync(path);
    }

    /// <summary>Jumps to a symbol picked from the current Python file.</summary>
    private async Task GoToSymbolAsync()
    {
        if (Workspace.Selected is not { IsPython: true } document)
            return;
        // A null text is treated as empty, so the symbol picker still opens.
        var text = await Workspace.TextOfAsync(document) ?? "";
        if (await QuickOpenDialog.PickSymbolAsync(Content.XamlRoot, text) is { } line)
            await Workspace.Editor.RevealAsync(line);
    }

    /// <summary>Fuzzy-find any command: type part of a menu item's name, then "Enter" invokes it.</summary>
    private async Task CommandPaletteAsync()
    {
        // Only top-level `MenuFlyoutItem`s are listed; `OfType` skips separators and submenus, so
        // nested items do not appear.
        var entries = new List<(string Display, string Action)>();
        var menus = Menu.Items.ToList();
        foreach (var bar in menus)
            foreach (var item in bar.Items.OfType<MenuFlyoutItem>())
                entries.Add((bar.Title + " › " + item.Text, item.Text));
        var chosen = await QuickOpenDialog.PickCommandAsync(Content.XamlRoot, entries.Select(e => e.Display).ToList());
        if (chosen is null)
            return;
        // The display string is split back into menu title and item text, using the same " › "
        // joiner that built it.
        var parts = chosen.Split(" › ");
        var menuTitle = parts[0];
        var itemText = parts[1];
        // A MenuFlyoutItem has no Click handler to invoke directly — its automation peer invokes it,
        // exactly as a screen-reader's "click" would.
        var menu = menus.First(m => m.Title == menuTitle);
        // When two items share a title and text, the first match is the one invoked.
        var target = menu.Items.OfType<MenuFlyoutItem>().First(i => i.Text == itemText);
        new MenuFlyoutItemAutomationPeer(target).Invoke();
    }
}
