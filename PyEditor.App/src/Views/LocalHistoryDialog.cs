/*
 * Shows the earlier saved versions of one document and a diff of the chosen one against the
 * buffer, and lets the user restore it. On open, the dialog sizes itself to its XamlRoot, reads
 * the current text once and fills the list with snapshots from the history service. Selecting the
 * first row starts the first diff. Each later selection reads that snapshot's content and diffs it
 * on background threads, and a stale result is dropped. Restore hands the selected snapshot to the
 * workspace model, and closing removes the root-size handler.
 */
using System.Collections.ObjectModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.History;
using PyEditor.Core.Localization;
using PyEditor.Desktop;

namespace PyEditor.App.Views;

/// <summary>
/// Previous saved versions of one file, with a unified diff against the current buffer
/// and a restore of the selected version.
/// </summary>
public sealed class LocalHistoryDialog : ContentDialog
{
    private readonly WorkspaceModel _model;
    private readonly EditorDocument _document;
    /// <summary>
    /// Bound as the list's ItemsSource and filled once by LoadAsync, so adding a row updates the
    /// list directly.
    /// </summary>
    private readonly ObservableCollection<Panels.HistoryRow> _rows = new();
    private readonly TextBox _diff = Ui.CodeOutput();
    private readonly TextBlock _status = Ui.Caption("");
    private readonly TextBlock _notice = Ui.Caption("");
    private readonly Grid _grid = new() { ColumnSpacing = 12 };
    /// <summary>
    /// Buffer text captured when the dialog opens. Every diff compares against this copy, so edits
    /// made while the dialog is open are not reflected.
    /// </summary>
    private string _current = "";
    /// <summary>
    /// Row whose diff was requested most recently. ShowDiffAsync compares against it after its
    /// awaits.
    /// </summary>
    private Panels.HistoryRow? _shown;

    public LocalHistoryDialog(WorkspaceModel model, EditorDocument document)
    {
        _model = model;
        _document = document;
        Title = AppText.F($"Local History — {document.Name}");
        PrimaryButtonText = AppText.T("Restore This Version");
        CloseButtonText = AppText.T("Close");
        DefaultButton = ContentDialogButton.Close;
        // Stays off until a row is selected, and is then enabled only for editable, non-preview
        // documents.
        IsPrimaryButtonEnabled = false;
        // These resources raise the ContentDialog size limits so the width and height set by
        // ResizeContent are not clipped.
        Resources["ContentDialogMaxWidth"] = 1100.0;
        Resources["ContentDialogMaxHeight"] = 900.0;

        ListView list = new() { ItemsSource = _rows, ItemTemplate = Templates.Get("HistoryRowTemplate"),
            SelectionMode = ListViewSelectionMode.Single, MinWidth = 160, MaxWidth = 220 };
        // A deselection leaves SelectedItem null, so the handler returns and the button state and
        // diff text stay as they were.
        list.SelectionChanged += async (_, _) =>
        {
            if (list.SelectedItem is not Panels.HistoryRow row) return;
            IsPrimaryButtonEnabled = _document.IsEditable && !_document.IsPreviewOnly;
            await ShowDiffAsync(row);
        };
        _diff.MinWidth = 0;
        _diff.Background = ThemeService.Brush("PyCanvasBrush");
        Grid grid = _grid;
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160, MaxWidth = 220 });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star), MinWidth = 0 });
        _notice.Visibility = Visibility.Collapsed;
        _notice.Margin = new Thickness(0, 0, 0, 12);
        grid.Children.Add(_notice);
        // The notice sits in row 0 across both columns and stays collapsed unless LoadAsync finds
        // the file too large.
        Grid.SetColumnSpan(_notice, 2);
        Grid.SetRow(list, 1);
        grid.Children.Add(list);
        Grid right = new();
        right.RowDefinitions.Add(new() { Height = GridLength.Auto });
        right.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        right.Children.Add(_status);
        Grid.SetRow(_diff, 1);
        right.Children.Add(_diff);
        Grid.SetColumn(right, 1);
        Grid.SetRow(right, 1);
        grid.Children.Add(right);
        Content = grid;

        PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open until the restore has finished. Without a
            // selected row it completes with nothing restored.
            var deferral = args.GetDeferral();
            if (list.SelectedItem is Panels.HistoryRow row)
                await _model.RestoreFromHistoryAsync(_document, row.Snapshot);
            deferral.Complete();
        };
        // XamlRoot exists only once the dialog is open, so sizing and the resize subscription
        // start here, before the history loads.
        Opened += async (_, _) => { ResizeContent(); XamlRoot!.Changed += OnRootChanged; await LoadAsync(list); };
        // Unsubscribes so later window resizes no longer call into the closed dialog.
        Closed += (_, _) => { if (XamlRoot is { } r) r.Changed -= OnRootChanged; };
    }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => ResizeContent();

    private void ResizeContent()
    {
        if (XamlRoot is not { } root) return;
        // Fit the dialog to its current XamlRoot while keeping the ContentDialog resources
        // as the upper bound.
        _grid.Width = Math.Max(0, Math.Min(1000, root.Size.Width - 96));
        // For a 1280×800 root the grid is min(1000, 1184) = 1000 wide and min(480, 580) = 480
        // high. Math.Max keeps a very small root from giving a negative size.
        _grid.Height = Math.Max(0, Math.Min(480, root.Size.Height - 220));
    }

    /// <summary>
    /// Reports measured sizes, notice text and row count. XamlRoot is dereferenced, so reading this
    /// before the dialog is shown throws.
    /// </summary>
    public object LayoutState => new
    {
        Width = _grid.ActualWidth,
        Height = _grid.ActualHeight,
        DialogWidth = XamlRoot!.Size.Width,
        DialogHeight = XamlRoot.Size.Height,
        DiffWidth = _diff.ActualWidth,
        NoticeText = _notice.Text,
        Versions = _rows.Count
    };

    private async Task LoadAsync(ListView list)
    {
        // A null text is treated as an empty buffer.
        _current = await _model.TextOfAsync(_document) ?? "";
        int requiredBytes = System.Text.Encoding.UTF8.GetByteCount(_current);
        // The size check only shows a notice. Snapshots recorded earlier are still listed below.
        if (requiredBytes > AppServices.History.MaximumSnapshotBytes)
        {
            _notice.Text = AppText.F($"File exceeds the Local History limit — {_document.Name} is {requiredBytes:N0} bytes. Local History records files up to 2 MB. Saves continue normally, but new versions of this file are not recorded.");
            _notice.Visibility = Visibility.Visible;
        }
        foreach (LocalHistorySnapshot snapshot in AppServices.History.Snapshots(_document.Path, _model.Project.Root))
            _rows.Add(new Panels.HistoryRow(snapshot));
        // For an oversized file the status stays blank because the notice already explains.
        // Otherwise selecting index 0 fires SelectionChanged, which loads the first diff.
        if (_rows.Count == 0)
            _status.Text = requiredBytes > AppServices.History.MaximumSnapshotBytes ? "" :
                AppText.T("No earlier versions yet. Py Editor keeps the previous version each time you save this file.");
        else list.SelectedIndex = 0;
    }

    private async Task ShowDiffAsync(Panels.HistoryRow row)
    {
        // Recorded before any await so the stale-result check below can spot a newer selection.
        _shown = row;
        // The snapshot text is looked up by content hash off the UI thread.
        string saved = await Task.Run(() =>
            AppServices.History.Content(row.Snapshot.ContentHash, _document.Path, _model.Project.Root));
        // Long files: keep the UI responsive rather than diffing thousands of lines on the
        // dispatcher thread.
        string diff = await Task.Run(() =>
            Core.Text.LineDiff.Unified(saved, _current, _document.Name + " (" + row.When + ")", _document.Name + " (current)"));
        // A row selected meanwhile shows its own diff.
        if (_shown != row) return;
        // An empty diff means the saved and current texts match.
        _status.Text = diff.Length == 0
            ? AppText.T("This version is identical to the current text.")
            : AppText.T("Lines starting with − exist only in the saved version; + only in the current text.");
        // For identical versions the saved text itself is shown instead of an empty box.
        _diff.Text = diff.Length == 0 ? saved : diff;
    }
}
