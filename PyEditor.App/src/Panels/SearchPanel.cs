using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Localization;
using PyEditor.Core.Search;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using Windows.System;

namespace PyEditor.App.Panels;

/// <summary>
/// The Search sidebar: find in the project's files with include and exclude globs, match case,
/// whole word and regular expressions, and Replace All after a confirmation. The language
/// service's Find References lands here too. A result opens at its line with the match selected.
/// </summary>
public sealed class SearchPanel : UserControl, IFocusablePanel
{
    private readonly WorkspaceModel _model;
    private readonly TextBox _query = new LiteralTextBox { PlaceholderText = AppText.T("Search (Enter)") };
    private readonly TextBox _replacement = new LiteralTextBox { PlaceholderText = AppText.T("Replace with") };
    private readonly TextBox _include = new LiteralTextBox { PlaceholderText = AppText.T("Files to include, such as *.py, src/**") };
    private readonly TextBox _exclude = new LiteralTextBox { PlaceholderText = AppText.T("Files to exclude") };
    private readonly ToggleButton _matchCase = Option("Aa", AppText.T("Match Case"));
    private readonly ToggleButton _wholeWord = Option("ab", AppText.T("Match Whole Word"));
    private readonly ToggleButton _regex = Option(".*", AppText.T("Use Regular Expression"));
    private readonly TextBlock _summary = Ui.Caption("", wrap: true);
    private readonly ObservableCollection<SearchRow> _rows = [];
    private readonly ListView _list;
    /// <summary>Match lengths by row, so opening a result selects exactly what matched.</summary>
    private readonly Dictionary<SearchRow, int> _lengths = new(ReferenceEqualityComparer.Instance);
    private CancellationTokenSource? _search;
    private Task? _replaceTask;
    private string? _lastQuery;

    public SearchPanel(ProjectWindow window)
    {
        _model = window.Workspace;
        _list = new ListView
        {
            ItemsSource = _rows,
            ItemTemplate = Templates.Get("SearchRowTemplate"),
            SelectionMode = ListViewSelectionMode.Single,
        };
        _list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        _list.ContainerContentChanging += (_, args) =>
        {
            if (!args.InRecycleQueue && args.Item is SearchRow row)
                AutomationProperties.SetName(args.ItemContainer, row.ToString());
        };
        _list.DoubleTapped += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            OpenSelected();
        };
        foreach (var box in new[] { _query, _include, _exclude })
            box.KeyDown += (_, e) =>
            {
                if (e.Key != VirtualKey.Enter) return;
                e.Handled = true;
                _ = SearchAsync();
            };
        foreach (var option in new[] { _matchCase, _wholeWord, _regex })
            option.Click += (_, _) => { if (_query.Text.Length > 0) _ = SearchAsync(); };
        AutomationProperties.SetName(_query, AppText.T("Search"));
        AutomationProperties.SetName(_replacement, AppText.T("Replace with"));
        AutomationProperties.SetName(_include, AppText.T("Files to include"));
        AutomationProperties.SetName(_exclude, AppText.T("Files to exclude"));

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { _matchCase, _wholeWord, _regex } };
        var form = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(10, 0, 10, 6),
            Children =
            {
                Ui.Columns((_query, Ui.Star), (options, Ui.Auto)),
                Ui.Columns((_replacement, Ui.Star), (Ui.TextButton(AppText.T("Replace All"), (_, _) => InvokeReplaceAll()), Ui.Auto)),
                _include,
                _exclude,
                _summary,
            },
        };
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = Ui.Star });
        body.Children.Add(form);
        body.Children.Add(_list.With(row: 1));
        Content = Ui.Panel(
            Ui.Header(AppText.T("Search"),
                Ui.IconButton("\uE72C", AppText.T("Search Again"), (_, _) => _ = SearchAsync()),
                Ui.IconButton("\uE894", AppText.T("Clear Results"), (_, _) => Clear())),
            body);
    }

    public void FocusPrimary()
    {
        _query.Focus(FocusState.Programmatic);
        _query.SelectAll();
    }

    /// <summary>The panel was opened again: files may have changed since, so the last search runs again.</summary>
    public void RefreshWhenShown()
    {
        // _lastQuery is null until a search runs and again after Clear. The rerun reads the
        // current text of the box.
        if (_lastQuery is not null) _ = SearchAsync();
    }

    public Task SearchForAsync(string query, string include, string exclude)
    {
        _query.Text = query;
        _include.Text = include;
        _exclude.Text = exclude;
        return SearchAsync();
    }

    /// <summary>Starts Replace All as its button does; a second start while one runs joins it.</summary>
    public void InvokeReplaceAll()
    {
        // Clicks while a replace runs are ignored, not queued.
        if (_replaceTask is { IsCompleted: false }) return;
        _replaceTask = ReplaceAllAsync();
    }

    /// <summary>Opens the result whose "relative/path:line" (or, for a file, its relative path) is <paramref name="key"/>.</summary>
    public async Task OpenResultAsync(string key)
    {
        if (_rows.FirstOrDefault(row => Key(row) == key) is { } row)
        {
            _list.SelectedItem = row;
            await OpenAsync(row);
        }
    }

    public object AutomationState => new
    {
        Query = _query.Text,
        Replacement = _replacement.Text,
        Include = _include.Text,
        Exclude = _exclude.Text,
        MatchCase = _matchCase.IsChecked == true,
        WholeWord = _wholeWord.IsChecked == true,
        Regex = _regex.IsChecked == true,
        Summary = _summary.Text,
        Replacing = _replaceTask is { IsCompleted: false },
        Rows = _rows.Select(Key).ToArray(),
    };

    /// <summary>Find References' answer, grouped by file with each reference's line as its preview.</summary>
    public void ShowReferences(IReadOnlyList<LanguageLocation> references)
    {
        // A search still running from RefreshWhenShown must not replace the references.
        _search?.Cancel();
        _rows.Clear();
        _lengths.Clear();
        foreach (var file in references.GroupBy(reference => reference.FilePath))
        {
            // Reference rows are added without lengths, so opening one moves the caret to its
            // position but selects nothing.
            _rows.Add(new SearchRow(file.Key, file.First().RelativePath, 0, 0, "", true));
            var lines = File.Exists(file.Key) ? File.ReadAllLines(file.Key) : [];
            foreach (var reference in file.OrderBy(r => r.Line).ThenBy(r => r.Column))
                _rows.Add(new SearchRow(file.Key, reference.RelativePath, reference.Line, reference.Column,
                    reference.Line <= lines.Length ? lines[reference.Line - 1].Trim() : "", false));
        }
        _summary.Text = AppText.F($"{references.Count} references in {references.Select(r => r.FilePath).Distinct().Count()} files");
    }

    private async Task SearchAsync()
    {
        var query = _query.Text;
        // The running search is cancelled before the empty-query check, so results from it cannot
        // arrive after Clear.
        _search?.Cancel();
        if (query.Length == 0)
        {
            Clear();
            return;
        }
        // The check after the await reads the token through this local, because _search may
        // already hold a newer search by then.
        var search = _search = new CancellationTokenSource();
        // From here on, reopening the panel reruns the search.
        _lastQuery = query;
        _summary.Text = AppText.T("Searching…");
        var root = _model.Project.Root;
        var options = Options();
        IReadOnlyList<SearchFileResult> results;
        try
        {
            // Files are read off the UI thread, so typing stays responsive in a large project.
            results = await Task.Run(() => WorkspaceSearch.Find(root, query, options, search.Token), search.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled search leaves the rows and summary to whatever cancelled it.
            return;
        }
        catch (Exception error) when (error is ArgumentException or System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            _summary.Text = AppText.F($"The search could not run: {error.Message}");
            return;
        }
        // A newer search or Clear may cancel this one after Find returns but before this method
        // resumes. Its results are dropped so they cannot overwrite the newer ones.
        if (search.IsCancellationRequested) return;
        _rows.Clear();
        _lengths.Clear();
        foreach (var file in results)
        {
            _rows.Add(new SearchRow(file.File, file.RelativePath, 0, 0, "", true));
            if (file.NameMatches)
                _rows.Add(new SearchRow(file.File, file.RelativePath, 1, 1, Path.GetFileName(file.File), false) { IsFileName = true });
            foreach (var match in file.Matches)
            {
                var row = new SearchRow(file.File, file.RelativePath, match.Line, match.Column, match.Preview, false);
                _lengths[row] = match.Length;
                _rows.Add(row);
            }
        }
        var count = results.Sum(file => file.Matches.Count);
        _summary.Text = results.Count == 0
            ? AppText.T("No results.")
            : AppText.F($"{count} matches in {results.Count} files");
    }

    private async Task ReplaceAllAsync()
    {
        var query = _query.Text;
        var replacement = _replacement.Text;
        if (query.Length == 0) return;
        var root = _model.Project.Root;
        var options = Options();
        IReadOnlyList<SearchFileResult> results;
        try
        {
            // This search takes no token, so a new search or Clear does not stop it.
            results = await Task.Run(() => WorkspaceSearch.Find(root, query, options));
        }
        catch (Exception error) when (error is ArgumentException or System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            _summary.Text = AppText.F($"The search could not run: {error.Message}");
            return;
        }
        var count = results.Sum(file => file.Matches.Count);
        // Only content matches count. A file that matches by name alone is neither counted nor
        // reported, and with no content matches the dialog is never shown.
        var files = results.Count(file => file.Matches.Count > 0);
        if (count == 0)
        {
            _summary.Text = AppText.T("No results.");
            return;
        }
        if (!await Dialogs.ConfirmAsync(XamlRoot, AppText.T("Replace All?"),
                AppText.F($"Replace {count} matches in {files} files with “{replacement}”? Open files are saved first. Edit > Undo cannot take this back."),
                AppText.T("Replace All"), destructive: true))
            return;
        // Unsaved edits go to disk first, so the replacement works on what the user sees and the
        // open tabs reload the result.
        await _model.SaveAllAsync();
        // ReplaceAll searches the files again after the save, so its counts can differ from the
        // ones just confirmed; the summary reports its own numbers.
        var outcome = await Task.Run(() => WorkspaceSearch.ReplaceAll(root, query, replacement, options));
        // SearchAsync rewrites the summary, so the replace summary is set after it to be the one
        // left showing.
        await SearchAsync();
        _summary.Text = AppText.F($"Replaced {outcome.Replacements} matches in {outcome.Files} files.");
        if (outcome.Skipped.Count > 0)
            await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("Some files were not changed"), string.Join("\n", outcome.Skipped));
    }

    private SearchOptions Options() => new(_matchCase.IsChecked == true, _wholeWord.IsChecked == true, _regex.IsChecked == true,
        _include.Text, _exclude.Text);

    private void OpenSelected()
    {
        if (_list.SelectedItem is SearchRow row) _ = OpenAsync(row);
    }

    private async Task OpenAsync(SearchRow row)
    {
        // Header and file-name rows open the file without moving to a position.
        if (row.IsHeader || row.IsFileName)
        {
            await _model.OpenFileAsync(row.File);
            return;
        }
        await _model.OpenFileAsync(row.File, row.Line, row.Column);
        // Ace counts rows and columns from zero.
        if (_lengths.TryGetValue(row, out var length) && _model.Editor.LoadedPath == row.File)
            await _model.Editor.EvaluateAsync(
                $"window.editor && window.editor.selection.setSelectionRange({{start: {{row: {row.Line - 1}, column: {row.Column - 1}}}, end: {{row: {row.Line - 1}, column: {row.Column - 1 + length}}}}})");
    }

    private void Clear()
    {
        _search?.Cancel();
        _rows.Clear();
        _lengths.Clear();
        _lastQuery = null;
        _summary.Text = "";
    }

    /// <summary>
    /// Header rows use the path alone; every other row uses "path:line".
    /// </summary>
    private static string Key(SearchRow row) => row.IsHeader ? row.RelativePath : $"{row.RelativePath}:{row.Line}";

    private static ToggleButton Option(string text, string label)
    {
        var button = new ToggleButton { Content = text, Padding = new Thickness(6, 2, 6, 2), FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas") };
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }
}
