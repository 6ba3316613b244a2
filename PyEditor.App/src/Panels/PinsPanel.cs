/*
 * Shows the active project's pinned paths as a clickable list and keeps it in step with the
 * project's saved state. All display updates go through Reload, which rebuilds the rows from
 * PinnedFiles on construction, on Loaded, when the workspace reports changed files, and after each
 * Pin or Unpin. Pin and Unpin edit the project state and save it before reloading. Dispose
 * detaches both handlers and turns Reload into a no-op.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PyEditor.App.Controls;
using PyEditor.App.Views;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Desktop;

namespace PyEditor.App.Panels;

/// <summary>Pinned files for the active project. While the list is empty a hint tells the user
/// how to pin one.</summary>
public sealed class PinsPanel : UserControl, IDisposable
{
    private readonly WorkspaceModel _model;
    private readonly ObservableCollection<PinRow> _rows = new();
    private readonly TextBlock _empty = Ui.Caption(AppText.T("Pin files from the Project panel or a tab's menu."), wrap: true);
    private bool _disposed;

    public PinsPanel(ProjectWindow window)
    {
        _model = window.Workspace;

        var list = new ListView();
        list.ItemsSource = _rows;
        list.ItemTemplate = Templates.Get("PinRowTemplate");
        list.IsItemClickEnabled = true;
        list.SelectionMode = ListViewSelectionMode.Single;
        list.ItemClick += (_, e) =>
        {
            // The open is started without being awaited, so the click handler returns at once.
            if (e.ClickedItem is PinRow row) _ = _model.OpenFileAsync(row.Path);
        };
        list.RightTapped += (_, e) =>
        {
            // The row is taken from the data context of the element under the pointer; a tap
            // outside any row finds none and shows no menu.
            var row = (e.OriginalSource as FrameworkElement)?.DataContext as PinRow;
            if (row is null) return;
            var flyout = new MenuFlyout();
            var unpin = new MenuFlyoutItem { Text = AppText.T("Unpin") };
            unpin.Click += (_, _) => Unpin(row.Path);
            flyout.Items.Add(unpin);
            flyout.ShowAt(list, e.GetPosition(list));
        };

        _empty.Margin = new Thickness(12);

        var pin = Ui.IconButton("\uE718", AppText.T("Pin Current File"), (_, _) =>
        {
            var doc = _model.Selected;
            if (doc is not null) Pin(doc.Path);
        });
        var header = Ui.Header(AppText.T("Pins"), pin);
        var body = new Grid();
        body.Children.Add(list);
        // Both children share the grid's single cell, and the hint is added last so it draws over
        // the list.
        body.Children.Add(_empty);

        Content = Ui.Panel(header, body);
        Loaded += OnLoaded;
        _model.FilesChanged += OnFilesChanged;
        Reload();
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => Reload();

    private void OnFilesChanged(IReadOnlyCollection<string> paths) => Reload();

    public void Dispose()
    {
        _disposed = true;
        Loaded -= OnLoaded;
        _model.FilesChanged -= OnFilesChanged;
    }

    /// <summary>Pin a file unless it is already pinned, then save the project.</summary>
    public void Pin(string path)
    {
        if (!_model.Project.State.PinnedFiles.Contains(path, ProjectPaths.PathComparer))
            _model.Project.State.PinnedFiles.Add(path);
        // The project is saved even when the path was already pinned.
        _model.Project.Save();
        Reload();
    }

    private void Unpin(string path)
    {
        // Every entry equal under the path rules is removed, so duplicates go as well.
        _model.Project.State.PinnedFiles.RemoveAll(p => ProjectPaths.PathsEqual(p, path));
        _model.Project.Save();
        Reload();
    }

    private void Reload()
    {
        if (_disposed) return;
        _rows.Clear();
        // Pins whose file or folder no longer exists are hidden here but stay in the saved state.
        foreach (var path in _model.Project.State.PinnedFiles.Where(p => File.Exists(p) || Directory.Exists(p)))
        {
            // Falls back to the full path when Relative returns null.
            var rel = ProjectPaths.Relative(path, _model.Project.Root) ?? path;
            _rows.Add(new PinRow(path, Path.GetFileName(path), rel));
        }
        // The hint follows the filtered rows, so it also shows when every saved pin points at a
        // missing path.
        _empty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
