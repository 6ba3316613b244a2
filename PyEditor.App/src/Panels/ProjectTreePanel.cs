/*
 * Shows the open project's folders and files as a flat, virtualised ListView of FileRow entries
 * that Reload rebuilds from disk whenever files change, a folder is toggled or hidden-file
 * visibility flips. Which folders are open lives only in the _expanded path set, so each rebuild
 * walks into just those folders and then restores the previous selection by path. Git status and
 * editor-selection changes on the WorkspaceModel reach the rows through ApplyGitMarkers and
 * RevealSelected. Create, rename, delete, move and import requests go through the model, then
 * reload the rows, and expected I/O failures are shown in message dialogs.
 */
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core;
using PyEditor.Core.Git;
using PyEditor.Core.Projects;
using PyEditor.Desktop;

using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace PyEditor.App.Panels;

using Localization = PyEditor.Core.Localization;

/// <summary>The project explorer: a hierarchical tree of the open project.</summary>
public sealed class ProjectTreePanel : UserControl, IFocusablePanel
{
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    private readonly ListView _list;
    private readonly ObservableCollection<FileRow> _rows = [];
    /// <summary>
    /// Paths of folders shown open, compared with ProjectPaths.PathComparer so two spellings of one
    /// path count once; it outlives Reload, which recreates every row.
    /// </summary>
    private readonly HashSet<string> _expanded = new(ProjectPaths.PathComparer);
    /// <summary>
    /// Set by the Cut menu item and read by Paste; only a successful Move clears it.
    /// </summary>
    private string? _clipboardPath;
    /// <summary>
    /// When true, AddChildren stops skipping HiddenNames entries.
    /// </summary>
    private bool _showHidden;

    /// <summary>Names the IDE never shows: developer noise and version-control internals.</summary>
    private static readonly HashSet<string> HiddenNames = new(StringComparer.OrdinalIgnoreCase) { ".git", "__pycache__", ".DS_Store", "Thumbs.db" };

    /// <summary>Builds the explorer: header, flat virtualised list, and its menu.</summary>
    /// <param name="window">The window that owns this explorer.</param>
    public ProjectTreePanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;

        _list = new ListView { ItemsSource = _rows, ItemTemplate = Templates.Get("FileRowTemplate"), SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };
        _list.Padding = new Thickness(0, 0, 0, 8);
        _list.ItemContainerStyle = CompactItemStyle();
        // Recycled containers are skipped; otherwise the automation name is bound one-way to the
        // row so later changes reach screen readers, and the level is Depth + 1 because root rows
        // have Depth 0 while automation levels start at 1.
        _list.ContainerContentChanging += (_, args) =>
        {
            if (args.InRecycleQueue || args.Item is not FileRow row) return;
            args.ItemContainer.SetBinding(AutomationProperties.NameProperty, new Binding { Source = row, Path = new PropertyPath(nameof(FileRow.AccessibleName)), Mode = BindingMode.OneWay });
            AutomationProperties.SetLevel(args.ItemContainer, row.Depth + 1);
        };
        _list.ItemClick += OnItemClick;
        // ItemClick already opens the file, so a double tap on a file row only moves focus into
        // the editor.
        _list.DoubleTapped += (_, _) => { if (_list.SelectedItem is FileRow row && !row.IsDirectory) _model.Editor.FocusEditor(); };
        _list.KeyDown += OnKeyDown;
        _list.RightTapped += OnRightTapped;

        // A transparent brush rather than none keeps empty space under the list hit-testable, so
        // drag events still arrive there.
        AllowDrop = true;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        DragOver += (_, args) =>
        {
            // Only drags carrying storage items are accepted, and always as a copy.
            args.AcceptedOperation = args.DataView.Contains(StandardDataFormats.StorageItems)
                ? DataPackageOperation.Copy
                : DataPackageOperation.None;
            args.Handled = true;
        };
        Drop += async (_, args) =>
        {
            // The deferral keeps the drop open across the awaits below; completing it in finally
            // releases it even when the import throws.
            DragOperationDeferral deferral = args.GetDeferral();
            args.Handled = true;
            try
            {
                // The target folder comes from the row under the pointer, or the project root for
                // empty space.
                await ImportStorageItemsAsync(args.DataView, DropDirectory(args.OriginalSource as DependencyObject));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                await Dialogs.ShowMessageAsync(XamlRoot, Localization.AppText.T("Could not import item"), ex.Message);
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Both create buttons target the selected row's folder, falling back to the project root
        // when nothing is selected.
        Button newFile = Ui.IconButton("\uE710", Localization.AppText.T("New File (Ctrl+N)"), (_, _) => _ = NewFileAsync(SelectedDirectory ?? _model.Project.Root));
        Button newFolder = Ui.IconButton("\uE8F4", Localization.AppText.T("New Folder"), (_, _) => _ = NewFolderAsync(SelectedDirectory ?? _model.Project.Root));
        // Clearing every expanded path before rebuilding leaves only top-level rows.
        Button collapse = Ui.IconButton("\uE8C5", Localization.AppText.T("Collapse All"), (_, _) => { _expanded.Clear(); Reload(); });
        Button refresh = Ui.IconButton("\uE72C", Localization.AppText.T("Refresh"), (_, _) => Reload());
        // The click handler does nothing; the menu opens through the Flyout assigned below.
        Button more = Ui.IconButton("\uE712", Localization.AppText.T("More"), (_, _) => { });
        MenuFlyout moreMenu = new();
        ToggleMenuFlyoutItem hidden = new() { Text = Localization.AppText.T("Show Hidden Files") };
        hidden.Click += (_, _) => { _showHidden = hidden.IsChecked; Reload(); };
        moreMenu.Items.Add(hidden);
        MenuFlyoutItem reveal = new() { Text = Localization.AppText.T("Show Project in File Explorer") };
        reveal.Click += (_, _) => ProjectWindow.RevealInExplorer(_model.Project.Root);
        moreMenu.Items.Add(reveal);
        MenuFlyoutItem settings = new() { Text = Localization.AppText.T("Project Settings…") };
        settings.Click += (_, _) => _window.ProjectSettingsAsync();
        moreMenu.Items.Add(settings);
        more.Flyout = moreMenu;

        Content = Ui.Panel(Ui.Header(_model.Project.Name, newFile, newFolder, collapse, refresh, more), _list);
        // Any file change rebuilds the whole list; Git status and editor selection are handled
        // separately below.
        _model.FilesChanged += _ => Reload();
        _model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceModel.GitStatus)) ApplyGitMarkers();
            if (e.PropertyName == nameof(WorkspaceModel.Selected)) RevealSelected();
        };
        // Fills the list once at construction, before any event has fired.
        Reload();
    }

    /// <inheritdoc />
    public void FocusPrimary() => _list.Focus(FocusState.Programmatic);

    private string? DropDirectory(DependencyObject? source)
    {
        // Walks up the visual tree from the element under the drop, stopping at this panel,
        // looking for an element whose DataContext is a FileRow.
        for (DependencyObject? node = source; node is not null && node != this; node = VisualTreeHelper.GetParent(node))
            if (node is FrameworkElement { DataContext: FileRow row })
                return ImportDirectory(row.Path);
        return _model.Project.Root;
    }

    /// <summary>
    /// A null row path means the project root, an existing folder is used as is, and anything else
    /// gives its parent, so a drop on "C:\p\src\a.py" lands in "C:\p\src".
    /// </summary>
    private string? ImportDirectory(string? rowPath) =>
        rowPath is null ? _model.Project.Root : Directory.Exists(rowPath) ? rowPath : Path.GetDirectoryName(rowPath);

    private async Task<IReadOnlyList<string>> ImportStorageItemsAsync(DataPackageView data, string? directory)
    {
        // A data view without storage items yields an empty list instead of throwing.
        if (!data.Contains(StandardDataFormats.StorageItems)) return [];
        List<string> copied = [];
        // Items are imported one at a time in drop order, collecting the paths ImportItemAsync
        // returns; an exception ends the loop, leaving earlier items imported.
        foreach (IStorageItem item in await data.GetStorageItemsAsync())
            copied.Add(await _model.ImportItemAsync(item.Path, directory));
        return copied;
    }

    /// <summary>Automation bridge: the exact path every visible row carries.</summary>
    public object AutomationMarkers =>
        _rows.Select(static row => new { row.Path, row.GitMarker }).ToArray();

    /// <summary>Automation bridge: toggles a directory row by its exact path.</summary>
    public void ToggleForAutomation(string path) => Toggle(_rows.First(row => row.Path.PathsEqual(path)));

    /// <summary>Automation bridge: copies a file through Explorer's explicit drop path.</summary>
    public async Task<IReadOnlyList<string>> ImportForAutomationAsync(string source, string? rowPath)
    {
        // Wraps a path on disk in a DataPackage so automation goes through the same import code as
        // a real drop; Directory.Exists picks folder or file.
        IStorageItem item = Directory.Exists(source)
            ? await StorageFolder.GetFolderFromPathAsync(source)
            : await StorageFile.GetFileFromPathAsync(source);
        DataPackage data = new() { RequestedOperation = DataPackageOperation.Copy };
        data.SetStorageItems([item]);
        return await ImportStorageItemsAsync(data.GetView(), ImportDirectory(rowPath));
    }

    /// <summary>The selected row's folder, the natural target for create and drop operations.</summary>
    public string? SelectedDirectory =>
        _list.SelectedItem is not FileRow row ? null : row.IsDirectory ? row.Path : Path.GetDirectoryName(row.Path);

    /// <summary>Rows are compact and their content starts at the panel edge, as in a native file tree.</summary>
    internal static Style CompactItemStyle()
    {
        // Rows are at least 24 pixels tall with zero padding, and content stretches across the
        // row.
        Style style = new(typeof(ListViewItem));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 24));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }

    private void Reload()
    {
        // The selected path is captured first because clearing the collection drops the selection.
        string? selected = (_list.SelectedItem as FileRow)?.Path;
        List<FileRow> rows = [];
        // Rows are built into a local list and then copied in, so nothing touches the bound
        // collection while the disk is walked.
        AddChildren(_model.Project.Root, 0, rows);
        _rows.Clear();
        foreach (FileRow row in rows) _rows.Add(row);
        // Markers are reapplied because every FileRow is new and starts without one.
        ApplyGitMarkers();
        // Reselects the row with the same path; if it no longer exists the selection becomes null.
        if (selected is not null)
            _list.SelectedItem = _rows.FirstOrDefault(r => r.Path.PathsEqual(selected));
    }

    /// <summary>Walks the tree depth-first, descending only into expanded directories — exactly the rows of a tree view.</summary>
    private void AddChildren(string directory, int depth, List<FileRow> rows)
    {
        string[] dirs, files;
        // An unreadable folder contributes no rows instead of aborting the whole walk.
        try
        {
            dirs = Directory.GetDirectories(directory);
            files = Directory.GetFiles(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        // Folders come before files, each sorted case-insensitively, and each expanded folder's
        // children follow it straight away at depth + 1: root folder src (expanded, holding a.py)
        // plus root file main.py gives src at 0, a.py at 1, main.py at 0.
        foreach (string path in dirs.Order(StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileName(path);
            if (!_showHidden && HiddenNames.Contains(name)) continue;
            FileRow row = new(path, true, depth) { IsExpanded = _expanded.Contains(path) };
            rows.Add(row);
            if (row.IsExpanded) AddChildren(path, depth + 1, rows);
        }
        foreach (string path in files.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (!_showHidden && HiddenNames.Contains(Path.GetFileName(path))) continue;
            rows.Add(new FileRow(path, false, depth));
        }
    }

    private void Toggle(FileRow row)
    {
        if (!row.IsDirectory) return;
        // Collapsing also forgets every expanded folder inside this one, so reopening it shows a
        // single level.
        if (row.IsExpanded) _expanded.RemoveWhere(p => p.PathsEqual(row.Path) || ProjectPaths.IsInside(p, row.Path));
        else _expanded.Add(row.Path);
        Reload();
        // Reselects the toggled folder, because Reload replaced its row object.
        _list.SelectedItem = _rows.FirstOrDefault(r => r.Path.PathsEqual(row.Path));
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not FileRow row) return;
        if (row.IsDirectory) Toggle(row);
        else _ = _model.OpenFileAsync(row.Path);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys act only on the selected row; Right only expands and Left only collapses, and
        // otherwise they stay unhandled for the list's own navigation.
        if (_list.SelectedItem is not FileRow row) return;
        switch (e.Key)
        {
            case VirtualKey.Enter:
                if (row.IsDirectory) Toggle(row);
                else _ = _model.OpenFileAsync(row.Path);
                e.Handled = true;
                break;
            case VirtualKey.Right:
                if (row.IsDirectory && !row.IsExpanded) { Toggle(row); e.Handled = true; }
                break;
            case VirtualKey.Left:
                if (row.IsDirectory && row.IsExpanded) { Toggle(row); e.Handled = true; }
                break;
            case VirtualKey.F2:
                _ = RenameAsync(row);
                e.Handled = true;
                break;
            case VirtualKey.Delete:
                _ = DeleteAsync(row);
                e.Handled = true;
                break;
        }
    }

    /// <summary>Keeps the tree meeting the automatic source-editor reveal part-way: expands every folder down to the file, selects its row, and brings it into view.</summary>
    private void RevealSelected()
    {
        EditorDocument? document = _model.Selected;
        // Documents outside the project root are ignored.
        if (document is null || !document.Path.IsInside(_model.Project.Root)) return;
        string? directory = Path.GetDirectoryName(document.Path);
        bool expanded = false;
        // Climbs from the file's folder toward the project root, marking each ancestor that
        // IsInside accepts as expanded.
        while (directory is not null && directory.IsInside(_model.Project.Root))
        {
            // The |= records whether any Add inserted a new path, so Reload runs only when some
            // folder actually opened.
            expanded |= _expanded.Add(directory);
            directory = Path.GetDirectoryName(directory);
        }
        if (expanded) Reload();
        // The file may have no row, for example when a hidden name filters it out, and then
        // nothing is selected.
        if (_rows.FirstOrDefault(r => r.Path.PathsEqual(document.Path)) is not { } row) return;
        _list.SelectedItem = row;
        _list.ScrollIntoView(row);
    }

    private void ApplyGitMarkers()
    {
        GitStatus status = _model.GitStatus;
        Dictionary<string, string> markerByPath = new(ProjectPaths.PathComparer);
        // A canonical project path is needed so Git's repository-relative paths compare correctly
        // against it.
        string projectPath = GitPaths.CanonicalPath(_model.Project.Root);
        foreach (GitFileChange change in status.Changes)
        {
            string? relative = GitPaths.FromRepositoryRelative(change.Path, _model.Git.RepositoryRoot)
                .Relative(projectPath);
            // Null or "." means the change is outside the project or is the root itself, and
            // neither has a row.
            if (relative is null or ".") continue;
            string path = ProjectPaths.Resolve(relative, _model.Project.Root);
            // Status letter '?' is shown as "U"; any other letter is shown unchanged.
            markerByPath[path] = change.StatusLetter == '?' ? "U" : change.StatusLetter.ToString();
            // Ancestor folders inside the root get "•" via TryAdd, while the indexer above
            // overwrites, so a folder's own status letter wins whichever order the changes arrive
            // in.
            for (string? ancestor = Path.GetDirectoryName(path); ancestor is not null && ancestor.IsInside(_model.Project.Root); ancestor = Path.GetDirectoryName(ancestor))
                markerByPath.TryAdd(ancestor, "•");
        }
        // Rows with no entry get an empty marker, clearing stale ones from an earlier status.
        foreach (FileRow row in _rows) row.GitMarker = markerByPath.TryGetValue(row.Path, out string? marker) ? marker : "";
    }

    private void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Tapping empty space gives no row, so the menu offers only creation in the project root.
        FileRow? row = (e.OriginalSource as FrameworkElement)?.DataContext as FileRow;
        if (row is not null) _list.SelectedItem = row;
        // The folder that creation, terminal and paste target: the row itself, its parent for a
        // file, or the root.
        string directory = row is null ? _model.Project.Root : row.IsDirectory ? row.Path : Path.GetDirectoryName(row.Path)!;
        MenuFlyout menu = new();
        void AddItem(string text, string glyph, Action action)
        {
            MenuFlyoutItem item = new() { Text = text, Icon = new FontIcon { Glyph = glyph } };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        AddItem(Localization.AppText.T("New File…"), "\uE710", () => _ = NewFileAsync(directory));
        AddItem(Localization.AppText.T("New Folder…"), "\uE8F4", () => _ = NewFolderAsync(directory));
        if (row is not null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // Run is offered only for .py files, and Run Tests for folders or names starting with
            // "test", in any case.
            if (!row.IsDirectory && row.Path.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
                AddItem(Localization.AppText.T("Run"), "\uE768", () => _window.Panel<RunPanel>("run").RunFileAsync(row.Path));
            if (row.IsDirectory || row.Name.StartsWith("test", StringComparison.OrdinalIgnoreCase))
                AddItem(Localization.AppText.T("Run Tests Here"), "\uE9D5", () => _ = _window.Panel<TestsPanel>("tests").RunTestsAsync(row.Path));
            AddItem(Localization.AppText.T("Open in Terminal"), "\uE756", () => _ = _window.Panel<TerminalPanel>("terminal").OpenAtAsync(directory));
            AddItem(Localization.AppText.T("Pin"), "\uE718", () => _window.Panel<PinsPanel>("pins").Pin(row.Path));
            menu.Items.Add(new MenuFlyoutSeparator());
            // Cut only records the path; nothing moves until Paste.
            AddItem(Localization.AppText.T("Cut"), "\uE8C6", () => _clipboardPath = row.Path);
            AddItem(Localization.AppText.T("Rename…"), "\uE8AC", () => _ = RenameAsync(row));
            AddItem(Localization.AppText.T("Delete"), "\uE74D", () => _ = DeleteAsync(row));
            menu.Items.Add(new MenuFlyoutSeparator());
            AddItem(Localization.AppText.T("Copy Path"), "\uE8C8", () => ProjectWindow.CopyText(row.Path));
            AddItem(Localization.AppText.T("Copy Relative Path"), "\uE8C8", () => ProjectWindow.CopyText(ProjectPaths.Relative(row.Path, _model.Project.Root) ?? row.Path));
            AddItem(Localization.AppText.T("Show in File Explorer"), "\uEC50", () => ProjectWindow.RevealInExplorer(row.Path));
        }
        // Paste appears only while the cut path still exists on disk.
        if (_clipboardPath is not null && (File.Exists(_clipboardPath) || Directory.Exists(_clipboardPath)))
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            AddItem(Localization.AppText.F($"Paste {Path.GetFileName(_clipboardPath)} Here"), "\uE77F", () => Move(_clipboardPath, directory));
        }
        menu.ShowAt(_list, e.GetPosition(_list));
        e.Handled = true;
    }

    private async void Move(string path, string destination)
    {
        try
        {
            await _model.MoveAsync(path, destination);
            // The cut path is cleared only after a successful move, and the destination is
            // expanded so the moved item is visible.
            _clipboardPath = null;
            _expanded.Add(destination);
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ = Dialogs.ShowMessageAsync(XamlRoot, Localization.AppText.T("Could not move"), ex.Message);
        }
    }

    /// <summary>
    /// Returns null for an acceptable name or the message to show, rejecting any character from
    /// GetInvalidFileNameChars.
    /// </summary>
    private static string? ValidateName(string name) =>
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            ? null
            : Localization.AppText.T("That name contains characters Windows does not allow.");

    private async Task NewFileAsync(string directory)
    {
        // Unlike ValidateName, this check lets backslash and slash through, so a name containing
        // them passes the prompt and reaches CreateFile unchanged.
        string? name = await Dialogs.PromptAsync(
            XamlRoot, Localization.AppText.T("New File"), Localization.AppText.T("File name"), "new_module.py",
            Localization.AppText.T("Create"),
            n => n.IndexOfAny(Path.GetInvalidFileNameChars().Where(c => c != '\\' && c != '/').ToArray()) < 0
                ? null : Localization.AppText.T("That name contains characters Windows does not allow."));
        if (name is null) return;
        try
        {
            string path = _model.CreateFile(directory, name);
            // The parent is expanded so the new file's row appears before the file is opened.
            _expanded.Add(directory);
            Reload();
            await _model.OpenFileAsync(path);
        }
        catch (IOException ex)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, Localization.AppText.T("Could not create the file"), ex.Message);
        }
    }

    private async Task NewFolderAsync(string directory)
    {
        string? name = await Dialogs.PromptAsync(XamlRoot, Localization.AppText.T("New Folder"), Localization.AppText.T("Folder name"), "package", Localization.AppText.T("Create"), ValidateName);
        if (name is null) return;
        try
        {
            string path = _model.CreateFolder(directory, name);
            _expanded.Add(directory);
            // Both the parent and the new folder are expanded, so the new folder shows open.
            _expanded.Add(path);
            Reload();
        }
        catch (IOException ex)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, Localization.AppText.T("Could not create the folder"), ex.Message);
        }
    }

    private async Task RenameAsync(FileRow row)
    {
        string? name = await Dialogs.PromptAsync(XamlRoot, Localization.AppText.T("Rename"), Localization.AppText.T("New name"), row.Name, Localization.AppText.T("Rename"), ValidateName);
        // A cancelled prompt or unchanged name does nothing.
        if (name is null || name == row.Name) return;
        try
        {
            await _model.RenameAsync(row.Path, name);
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, Localization.AppText.T("Could not rename"), ex.Message);
        }
    }

    private async Task DeleteAsync(FileRow row)
    {
        // Nothing is deleted unless the user confirms the destructive dialog.
        if (!await Dialogs.ConfirmAsync(XamlRoot, Localization.AppText.F($"Delete {row.Name}?"), Localization.AppText.F($"{row.Name} will be moved to the Recycle Bin."), Localization.AppText.T("Move to Recycle Bin"), destructive: true)) return;
        try
        {
            // Cancellation is caught below as well, so an aborted delete shows a message instead
            // of escaping the fire-and-forget call.
            await _model.DeleteAsync(row.Path);
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, Localization.AppText.T("Could not delete"), ex.Message);
        }
    }
}
