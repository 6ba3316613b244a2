using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.ApplicationModel.Resources;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Projects;
using PyEditor.Core.Settings;
using PyEditor.Desktop;
using UiDispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;

namespace PyEditor.App;

public sealed partial class ProjectWindow
{
    /// <summary>Creates — and caches, so docked dialogs keep their state across
    /// activations — a panel by id.</summary>
    public T Panel<T>(string id) where T : UserControl
    {
        // An id is built once, so every later call returns the same instance with its state.
        if (_panels.TryGetValue(id, out var cached))
        {
            // The cast throws if the same id is asked for as a different panel type.
            return (T)cached;
        }

        // Lookup order is left, dock, right; an id in none of them throws KeyNotFoundException.
        var panel = _leftTools.TryGetValue(id, out var left) ? left.Factory()
            : _dockTools.TryGetValue(id, out var dock) ? dock.Factory()
            : _rightTools[id].Factory();
        _panels[id] = panel;
        return (T)panel;
    }

    private UserControl PanelById(string id) => Panel<UserControl>(id);

    public void ShowLeft(string id, bool focus = false)
    {
        // This is taken before the layout changes, because the search refresh below runs only when
        // the panel is newly opened, not when it is shown again.
        var wasOpen = _layout.LeftVisible && _layout.LeftTool == id;
        if (id is null)
        {
            _layout.LeftVisible = false;
        }
        else
        {
            _layout.LeftVisible = true;
            _layout.LeftTool = id;
            LeftPanelHost.Content = PanelById(id);
            if (focus && LeftPanelHost.Content is IFocusablePanel focusablePanel)
            {
                focusablePanel.FocusPrimary();
            }
        }

        ApplyLayout();

        // The refresh runs after ApplyLayout, so the search panel is already visible and sized
        // when it refreshes.
        if (!wasOpen && id == "search")
        {
            Panel<Panels.SearchPanel>("search").RefreshWhenShown();
        }
    }

    public void ShowDock(string id, bool focus = false)
    {
        _layout.BottomVisible = true;
        _layout.BottomTool = id;
        DockHost.Content = PanelById(id);
        if (focus && DockHost.Content is IFocusablePanel focusablePanel)
        {
            focusablePanel.FocusPrimary();
        }

        ApplyLayout();
    }

    public void ShowRight(string? id, bool focus = false)
    {
        if (id is null)
        {
            _layout.RightVisible = false;
        }
        else
        {
            _layout.RightVisible = true;
            _layout.RightTool = id;
            RightPanelHost.Content = PanelById(id);
            if (focus && RightPanelHost.Content is IFocusablePanel focusablePanel)
            {
                focusablePanel.FocusPrimary();
            }
        }

        ApplyLayout();
    }

    /// <summary>
    /// Marketplace install/remove: hide the tool from the UI and, if it's the
    /// one showing, put something else in its place.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings) =>
        DispatcherQueue.TryEnqueue(ApplyToolVisibility);

    private void ApplyToolVisibility()
    {
        var hidden = AppServices.Settings.Current.HiddenTools.ToHashSet();
        // Project and Assistant are destinations, not tools — never pulled away.
        hidden.Remove("project");
        hidden.Remove("assistant");

        foreach (var (id, entry) in _leftTools)
        {
            entry.Button.Visibility = hidden.Contains(id) ? Visibility.Collapsed : Visibility.Visible;
        }

        foreach (var (id, entry) in _rightTools)
        {
            entry.Button.Visibility = hidden.Contains(id) ? Visibility.Collapsed : Visibility.Visible;
        }
        foreach (var (id, button) in _dockRailButtons)
        {
            button.Visibility = IsPanelHidden(hidden, id) ? Visibility.Collapsed : Visibility.Visible;
        }
        foreach (var (id, entry) in _dockTools)
        {
            entry.Button.Visibility = IsPanelHidden(hidden, id) ? Visibility.Collapsed : Visibility.Visible;
        }

        // An unknown or hidden left tool always falls back to Project, which this method never
        // hides.
        if (hidden.Contains(_layout.LeftTool)) // Project itself can't be hidden
        {
            // Only the tool is replaced: a collapsed left column stays collapsed.
            var leftVisible = _layout.LeftVisible;
            ShowLeft("project");
            if (!leftVisible)
            {
                _layout.LeftVisible = false;
                ApplyLayout();
            }
        }
        // A hidden right tool closes the right column instead of picking another tool.
        if (_layout.RightVisible && hidden.Contains(_layout.RightTool))
        {
            ShowRight(null);
        }
        if (IsPanelHidden(hidden, _layout.BottomTool))
        {
            // Another visible dock tool takes the place of a hidden one, in dictionary order; when
            // none is left the dock closes.
            if (_dockTools.Keys.FirstOrDefault(id => !IsPanelHidden(hidden, id)) is { } first)
            {
                // Only the tool is swapped: a closed dock stays closed.
                var dockVisible = _layout.BottomVisible;
                ShowDock(first);
                if (!dockVisible)
                {
                    _layout.BottomVisible = false;
                    ApplyLayout();
                }
            }
            else
            {
                _layout.BottomVisible = false;
                // ShowDock already calls ApplyLayout, so only this branch needs its own call.
                ApplyLayout();
            }
        }
    }

    private void ToggleLeft()
    {
        _layout.LeftVisible = !_layout.LeftVisible;
        // The host may be empty if the column was hidden at restore; the panel is made only when
        // first shown.
        if (_layout.LeftVisible && LeftPanelHost.Content is null)
        {
            LeftPanelHost.Content = PanelById(_layout.LeftTool);
        }

        ApplyLayout();
    }

    private void ToggleDock()
    {
        _layout.BottomVisible = !_layout.BottomVisible;
        if (_layout.BottomVisible && DockHost.Content is null)
        {
            DockHost.Content = PanelById(_layout.BottomTool);
        }

        ApplyLayout();
    }

    private void HideDock_Click(object sender, RoutedEventArgs e) => ToggleDock();

    private void BuildSplitters()
    {
        _leftSplitter = new Splitter(
            vertical: true,
            () => LeftColumn.ActualWidth,
            width => { LeftColumn.Width = new GridLength(width); _layout.LeftWidth = width; },
            min: 180, max: 640, direction: 1);
        _rightSplitter = new Splitter(
            vertical: true,
            () => RightColumn.ActualWidth,
            width => { RightColumn.Width = new GridLength(width); _layout.RightWidth = width; },
            min: 260, max: 760, direction: -1);
        _dockSplitter = new Splitter(
            vertical: false,
            () => DockRow.ActualHeight,
            height => { DockRow.Height = new GridLength(height); _layout.BottomHeight = height; },
            min: 120, max: 900, direction: -1);

        LeftSplitterHost.Content = _leftSplitter;
        RightSplitterHost.Content = _rightSplitter;
        DockSplitterHost.Content = _dockSplitter;
        foreach (var splitter in new[] { _leftSplitter, _rightSplitter, _dockSplitter })
        {
            // A drag resizes the slots; responsive status collapsing is
            // recomputed at the new width.
            splitter.Resized += () => ApplyLayout();
        }
    }

    private void RestoreLayout()
    {
        // A restored layout may name a panel this Core build doesn't know
        // (another device's build, or an extension since uninstalled).
        if (!_leftTools.ContainsKey(_layout.LeftTool))
        {
            _layout.LeftTool = "project";
        }
        if (!_dockTools.ContainsKey(_layout.BottomTool))
        {
            _layout.BottomTool = "run";
        }
        if (!_rightTools.ContainsKey(_layout.RightTool))
        {
            _layout.RightTool = "assistant";
        }

        LeftPanelHost.Content = PanelById(_layout.LeftTool);
        // Hidden bottom and right panels are not made until they are shown, so restore does not
        // build panels nobody opened.
        if (_layout.BottomVisible)
        {
            DockHost.Content = PanelById(_layout.BottomTool);
        }
        if (_layout.RightVisible)
        {
            RightPanelHost.Content = PanelById(_layout.RightTool);
        }

        ApplyLayout();
    }

    private void ApplyLayout(bool persist = true)
    {
        // Before the first measure Root.ActualWidth is 0, so the saved window width stands in, and
        // 1440 stands in when none was saved; this keeps the responsive policy from collapsing
        // both side columns on a zero width.
        var width = Root.ActualWidth > 0 ? Root.ActualWidth : _layout.Width ?? 1440;
        // The same policy as the SwiftUI client (ResponsiveColumns): only the
        // side columns can give way; the editor stays.
        var (left, right) = ResponsiveColumns.Resolve(
            width,
            _layout.LeftVisible, _layout.LeftWidth,
            _layout.RightVisible, _layout.RightWidth,
            keepRightContent: _layout.RightTool == "preview"
                && Workspace.Selected?.IsPreviewOnly == true);

        // The saved width is clamped again here because a restored or scripted layout may hold any
        // value.
        LeftColumn.Width = left
            ? new GridLength(Math.Clamp(_layout.LeftWidth, 180, 640)) : new GridLength(0);
        LeftPanelFrame.Visibility = left ? Visibility.Visible : Visibility.Collapsed;
        LeftSplitterHost.Visibility = left ? Visibility.Visible : Visibility.Collapsed;

        RightColumn.Width = right
            ? new GridLength(Math.Clamp(_layout.RightWidth, 260, 760)) : new GridLength(0);
        RightPanelFrame.Visibility = right ? Visibility.Visible : Visibility.Collapsed;
        RightSplitterHost.Visibility = right ? Visibility.Visible : Visibility.Collapsed;

        DockRow.Height = _layout.BottomVisible
            ? new GridLength(Math.Clamp(_layout.BottomHeight, 120, 900))
            : new GridLength(0);
        DockFrame.Visibility = _layout.BottomVisible ? Visibility.Visible : Visibility.Collapsed;
        DockSplitterHost.Visibility = _layout.BottomVisible ? Visibility.Visible : Visibility.Collapsed;

        foreach (var (id, entry) in _leftTools)
        {
            entry.Button.IsActive = left && _layout.LeftTool == id;
        }
        foreach (var (id, entry) in _rightTools)
        {
            entry.Button.IsActive = right && _layout.RightTool == id;
        }
        foreach (var (id, button) in _dockRailButtons)
        {
            button.IsActive = _layout.BottomVisible && _layout.BottomTool == id;
        }
        foreach (var (id, entry) in _dockTools)
        {
            var active = _layout.BottomVisible && _layout.BottomTool == id;
            entry.Button.IsActive = active;
            // A null background falls back to the button's default brush.
            entry.Button.Background = active ? ThemeService.Brush("PyAccentSubtleBrush") : null;
            entry.Button.Foreground = ThemeService.Brush(active ? "PyGoldBrush" : "PyTextBrush");
        }
        // Workspace changes (file switch, add, close) surface the selected file
        // even when the tab strip sits minimized in the title bar. Project code
        // selects the top-level TabViewItem, not its internal close/header chrome.
        if (Tabs.SelectedItem is TabViewItem selectedTab)
        {
            selectedTab.StartBringIntoView();
        }
        // Callers that pass false only recompute the layout and keep the saved state as it is.
        if (persist)
        {
            SaveLayout();
        }
    }

    private void SaveLayout()
    {
        // AppWindow.Size is physical pixels; the saved width and height are DIPs.
        var size = AppWindow.Size;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Remember a maximized window as maximized, not as whatever fixed
            // size happened to be saved last; a later unmaximized state updates
            // the retained restored bounds.
            if (presenter.State != OverlappedPresenterState.Minimized)
            {
                _layout.Maximized = presenter.State == OverlappedPresenterState.Maximized;
            }
            if (presenter.State == OverlappedPresenterState.Restored)
            {
                // Scale returns the DPI for a 96 base, so at 150% it gives 144 and dpi is 1.5; a
                // 2160 px wide window is then saved as 1440 DIPs.
                var dpi = WindowChrome.Scale(this, 96) / 96.0;
                _layout.Width = (int)(size.Width / dpi);
                _layout.Height = (int)(size.Height / dpi);
                // Position is kept in physical pixels as AppWindow reports it; only width and
                // height are converted.
                _layout.X = AppWindow.Position.X;
                _layout.Y = AppWindow.Position.Y;
            }
        }
        Workspace.Project.SaveWindowState(_layout);
    }

    /// <summary>
    /// The window's layout as published for diagnostics: window bounds, the
    /// observed columns, the work areas the window may occupy, and the live
    /// and saved project layout.
    /// </summary>
    public object WindowLayoutState => new
    {
        X = AppWindow.Position.X,
        Y = AppWindow.Position.Y,
        Width = AppWindow.Size.Width,
        Height = AppWindow.Size.Height,
        ContentWidth = Root.ActualWidth,
        ContentHeight = Root.ActualHeight,
        LeftObserved = LeftPanelFrame.Visibility == Visibility.Visible,
        RightObserved = RightPanelFrame.Visibility == Visibility.Visible,
        LeftWidthObserved = LeftColumn.ActualWidth,
        RightWidthObserved = RightColumn.ActualWidth,
        CenterWidthObserved = Center.ActualWidth,
        Scale = WindowChrome.Scale(this, 96) / 96.0,
        WindowState = (AppWindow.Presenter as OverlappedPresenter)?.State.ToString(),
        WorkAreas = WindowChrome.WorkAreas(this).Select(a => new { a.X, a.Y, a.Width, a.Height }),
        ProjectLayout = _layout,
        ProjectSavedLayout = Workspace.Project.LoadWindowState(),
    };

    /// <summary>
    /// Drag the splitters to given widths (acceptance harness and scripted
    /// resizing); clamps like a real drag.
    /// </summary>
    public void ResizeSideColumns(double left, double right)
    {
        // These ranges match the splitters, so a scripted resize cannot set a width a drag
        // couldn't.
        _layout.LeftWidth = Math.Clamp(left, 180, 640);
        _layout.RightWidth = Math.Clamp(right, 260, 760);
        ApplyLayout();
    }

    /// <summary>
    /// Invokes one project menu item through UI Automation's Invoke pattern
    /// (false when it is missing, disabled or not invokable).
    /// </summary>
    public bool InvokeProjectMenu(string title)
    {
        var item = ProjectMenu.Items.OfType<MenuFlyoutItem>()
            .FirstOrDefault(i => i.Text == title);
        // A disabled item counts as missing, so the harness never fires a command the user
        // couldn't.
        if (item is null || !item.IsEnabled)
        {
            return false;
        }

        var peer = FrameworkElementAutomationPeer.CreatePeerForElement(item);
        if (peer?.GetPattern(PatternInterface.Invoke)
                is not Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke)
        {
            return false;
        }

        invoke.Invoke(); // Command handlers run synchronously
        return true;
    }

    private void Tabs_TabDragStarting(
        TabView sender, TabViewTabDragStartingEventArgs args) => _reorderingTabs = true;

    private void Tabs_TabDragCompleted(
        TabView sender, TabViewTabDragCompletedEventArgs args) => CompleteTabReorder(args.Tab);

    private void CompleteTabReorder(TabViewItem tab)
    {
        try
        {
            // A tab whose Tag is not a document still clears the reorder flag and selection in
            // finally.
            if (tab.Tag is EditorDocument document)
            {
                Workspace.MoveDocument(document, Tabs.TabItems.IndexOf(tab));
            }
        }
        finally
        {
            // The flag must clear even if MoveDocument throws, or later tab events would still see
            // a reorder in progress.
            _reorderingTabs = false;
            if (Workspace.Selected is { } selected
                && _tabItems.TryGetValue(selected, out var item))
            {
                // Moving a tab can change the TabView's selection, so the workspace's own
                // selection is put back.
                Tabs.SelectedItem = item;
            }
        }
    }

    /// <summary>
    /// Reorders a tab through TabView's real completion hook. The app
    /// automation bridge uses this only as the test equivalent of keyboard
    /// focus plus Ctrl+Shift+Arrow, which drives WinUI's CanReorderTabs
    /// implementation but is not representable by a screenshot harness.
    /// </summary>
    public bool MoveTab(string path, int destination)
    {
        var document = Workspace.Documents.FirstOrDefault(
            d => ProjectPaths.PathsEqual(d.Path, path));
        // The destination must fall within the current document count; an out-of-range index
        // returns false before any change.
        if (document is null || destination < 0 || destination >= Workspace.Documents.Count)
        {
            return false;
        }

        var tab = _tabItems[document];
        var source = Tabs.TabItems.IndexOf(tab);
        // A move to the same place is reported as false, so callers can tell no reorder took
        // place.
        if (source == destination)
        {
            return false;
        }

        // Setting the flag before Remove keeps the removal from being treated as the tab closing.
        _reorderingTabs = true;
        Tabs.TabItems.Remove(tab);
        Tabs.TabItems.Insert(destination, tab);
        CompleteTabReorder(tab);
        return true;
    }

    private void OpenFilesFlyout_Opening(object sender, object e) => BuildOpenFilesMenu();

    private void BuildOpenFilesMenu()
    {
        // The menu is rebuilt on every opening so it lists the documents and selection as they are
        // now.
        OpenFilesFlyout.Items.Clear();
        foreach (var document in Workspace.Documents)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = document.Title,
                IsChecked = Workspace.Selected == document,
            };
            item.Tag = document;
            // The tooltip carries the full path; the header stays the display name.
            ToolTipService.SetToolTip(item, document.Path);
            // Each handler captures its own document, so a click selects that file even if the
            // list changes later.
            item.Click += async (_, _) => await Workspace.SelectAsync(document, null, 1);
            OpenFilesFlyout.Items.Add(item);
        }
    }

    /// <summary>Opens the Open Files menu anchored to its button.</summary>
    public void ShowOpenFilesMenu() => OpenFilesFlyout.ShowAt(OpenFilesButton);

    /// <summary>
    /// Invokes a current Open Files item by path through UI Automation, the
    /// way Narrator does; false when no item matches.
    /// </summary>
    public bool InvokeOpenFile(string path)
    {
        var item = OpenFilesFlyout.Items.OfType<ToggleMenuFlyoutItem>().FirstOrDefault(i =>
            i.Tag is EditorDocument document && ProjectPaths.PathsEqual(document.Path, path));
        // InvokeOpenFile only sees items from the last build of the menu, so the menu must have
        // been opened first.
        return item is not null && InvokeMenuItem(item, OpenFilesFlyout);
    }

    private static bool InvokeMenuItem(MenuFlyoutItemBase item, MenuFlyout menu)
    {
        var peer = FrameworkElementAutomationPeer.CreatePeerForElement(item);
        if (peer?.GetPattern(PatternInterface.Invoke)
                is Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke)
        {
            invoke.Invoke();
        }
        else if (peer?.GetPattern(PatternInterface.Toggle)
                is Microsoft.UI.Xaml.Automation.Provider.IToggleProvider toggle)
        {
            toggle.Toggle();
        }
        else
        {
            return false;
        }

        // Explicit toggle provider calls do not dismiss WinUI's light-dismiss
        // flyout; the harness must not probe a destroyed background menu.
        menu.Hide();
        return true;
    }

    /// <summary>The open documents, the tab strip, the Open Files menu and the
    /// status bar as published for diagnostics.</summary>
    public object TabState => new
    {
        Documents = Workspace.Documents.Select(d => new
        {
            d.Path,
            d.IsDirty,
            d.Buffer,
        }).ToArray(),
        Tabs = Tabs.TabItems.OfType<TabViewItem>().Select(DescribeTab).ToArray(),
        Workspace.Project.State.OpenFiles,
        SelectedPath = Workspace.Selected?.Path,
        OpenFilesAvailable = OpenFilesButton.IsEnabled,
        OpenFilesHelpText = AutomationProperties.GetName(OpenFilesButton),
        OpenFilesItems = OpenFilesFlyout.Items.OfType<ToggleMenuFlyoutItem>().Select(item => new
        {
            Path = ((EditorDocument)item.Tag).Path,
            Header = item.Text,
            IsChecked = item.IsChecked,
            ToolTip = ToolTipService.GetToolTip(item)?.ToString(),
        }).ToArray(),
        // Status-bar segments are absent, not blank, under the same width
        // pressure the SwiftUI client uses; values must agree between clients.
        CursorPublished = CursorStatus.Visibility == Visibility.Visible,
        Cursor = CursorStatus.Text,
        Indentation = IndentStatus.Text,
        Encoding = EncodingStatus.Text,
    };
}
