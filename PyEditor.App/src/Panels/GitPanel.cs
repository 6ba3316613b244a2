/*
 * Builds the source-control panel for a workspace: a toolbar with branch picker and sync actions,
 * a commit box, staged and unstaged change lists, and a Diff/History pivot. The change lists are
 * refilled only by ApplyStatus, which runs whenever the workspace model raises PropertyChanged for
 * GitStatus. RefreshAsync asks the model to refresh that status, then rebuilds the branch combo
 * box and the history list itself. Git commands started from the panel go through Report, which
 * toggles the busy ring, shows a failure dialog or a status line, and then refreshes the model's
 * Git status. When Git is missing or the folder is not a repository, RefreshAsync shows a fallback
 * panel in place of the repository view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Localization;
using PyEditor.Core.Git;
using PyEditor.Core.Processes;
using PyEditor.Desktop;
using Windows.System;

namespace PyEditor.App.Panels;

/// <summary>Source control: staged and unstaged changes, commit box, branches, and history.</summary>
public sealed class GitPanel : UserControl, IFocusablePanel
{
    /// <summary>
    /// Workspace of the owning window; its Git client runs every command, and its GitStatus is the
    /// only source for the change lists.
    /// </summary>
    private readonly WorkspaceModel _model;
    /// <summary>
    /// Rebuilt by ApplyStatus; a file with both staged and unstaged edits gets a row here and one
    /// in _unstaged, told apart by StagedSection.
    /// </summary>
    private readonly ObservableCollection<GitChangeRow> _staged = new();
    private readonly ObservableCollection<GitChangeRow> _unstaged = new();
    /// <summary>
    /// Filled by RefreshAsync with at most 200 commits from the log.
    /// </summary>
    private readonly ObservableCollection<CommitRow> _history = new();
    private readonly TextBox _message = new()
    {
        PlaceholderText = AppText.T("Commit message (Ctrl+Enter to commit)"),
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxHeight = 140,
        FontSize = 12,
    };
    /// <summary>
    /// When checked, CommitAsync allows a commit with nothing staged and passes the amend flag; it
    /// is cleared after a successful commit.
    /// </summary>
    private readonly CheckBox _amend = new() { Content = AppText.T("Amend"), FontSize = 12, MinWidth = 0 };
    private readonly ComboBox _branches = new() { MinWidth = 160, FontSize = 12 };
    private readonly TextBlock _sync = Ui.Caption();
    private readonly TextBox _diff = Ui.CodeOutput();
    private readonly TextBlock _diffTitle = Ui.Caption(AppText.T("Select a change to see its diff"));
    private readonly Grid _repository = new();
    private readonly StackPanel _noRepository;
    private readonly ProgressRing _busy = new() { Width = 16, Height = 16 };
    /// <summary>
    /// Set while RefreshAsync replaces the branch items and selection, so the SelectionChanged
    /// handler ignores those changes instead of checking out a branch.
    /// </summary>
    private bool _updatingBranches;

    public GitPanel(ProjectWindow window)
    {
        _model = window.Workspace;
        _diff.Padding = new Thickness(10, 6, 10, 6);

        var stagedList = ChangeList(_staged);
        var unstagedList = ChangeList(_unstaged);
        var history = new ListView { ItemsSource = _history, ItemTemplate = Templates.Get("CommitRowTemplate"), IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.Single };
        // Clicking a commit shows its full content in the diff pane; the title changes before the
        // await, the text once git returns.
        history.ItemClick += async (_, e) =>
            {
                if (e.ClickedItem is not CommitRow row) { return; }
                _diffTitle.Text = $"{row.Commit.ShortHash} {row.Subject}";
                _diff.Text = await _model.Git.ShowCommitAsync(row.Commit.Hash);
            };

        // The multi-line box takes Enter itself, so Ctrl+Enter is caught before it does.
        _message.PreviewKeyDown += (_, e) =>
        {
            // Ctrl is read from the current thread's keyboard state at the moment Enter arrives,
            // since the key event carries only the Enter key.
            var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            if (e.Key is VirtualKey.Enter && ctrl)
            {
                // Marking the event handled keeps the TextBox from inserting a newline; the commit
                // runs without being awaited.
                e.Handled = true;
                _ = CommitAsync();
            }
        };

        _branches.SelectionChanged += async (_, _) =>
        {
            // "__new" is the tag of the trailing "New Branch…" entry that RefreshAsync appends
            // after the real branches.
            if (_updatingBranches || _branches.SelectedItem is not ComboBoxItem { Tag: string name }) { return; }
            if (name == "__new")
            {
                string? created = await Dialogs.PromptAsync(XamlRoot, AppText.T("New Branch"), AppText.T("Branch name"), "feature/", AppText.T("Create"));
                // A cancelled prompt returns null and skips the checkout, but the refresh below
                // still runs.
                if (created is not null) { await Report(_model.Git.CheckoutAsync(created, create: true)); }
            }
            else
            {
                // Remote entries keep their "origin/" prefix in the tag; stripping it checks out
                // the local name, e.g. "origin/dev" becomes "dev". Only that exact prefix is
                // removed.
                await Report(_model.Git.CheckoutAsync(name.StartsWith("origin/", StringComparison.Ordinal) ? name["origin/".Length..] : name));
            }
            // Refreshing after every choice, including a cancelled prompt, resets the combo box to
            // the current branch.
            await RefreshAsync();
        };

        var commit = Ui.TextButton(AppText.T("Commit"), (_, _) => CommitAsync(), icon: "\uE73E", primary: true);
        var commitAll = Ui.TextButton(AppText.T("Commit All"), (_, _) => CommitAsync(all: true));
        // Overrides the 140 limit from the initializer so the box can fill the star row of the
        // commit bar.
        _message.MaxHeight = double.PositiveInfinity;
        _message.VerticalAlignment = VerticalAlignment.Stretch;
        var commitBar = new Grid { RowSpacing = 6, Padding = new Thickness(8, 4, 8, 8) };
        commitBar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        commitBar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        commitBar.Children.Add(_message);
        var commitRow = Ui.Columns((_amend, Ui.Star), (commitAll, Ui.Auto), (commit, Ui.Auto));
        Grid.SetRow(commitRow, 1);
        commitBar.Children.Add(commitRow);

        // Unstage All passes the paths of every row currently in the staged list.
        stagedList.Header = Ui.Columns(
            (Ui.Section(AppText.T("Staged")), Ui.Star),
            (Ui.IconButton("\uE738", AppText.T("Unstage All"), (_, _) => Report(_model.Git.UnstageAsync(_staged.Select(r => r.Path))), 14), Ui.Auto));
        // Discard All leaves out untracked rows, as the context menu does, and materializes the
        // list so DiscardAsync can count it for its prompt.
        unstagedList.Header = Ui.Columns(
            (Ui.Section(AppText.T("Changes")), Ui.Star),
            (Ui.IconButton("\uE7A7", AppText.T("Discard All Changes"), (_, _) => DiscardAsync(_unstaged.Where(r => r.Change.Kind is not GitChangeKind.Untracked).Select(r => r.Path).ToList()), 14), Ui.Auto),
            (Ui.IconButton("\uE710", AppText.T("Stage All"), (_, _) => Report(_model.Git.StageAsync(_unstaged.Select(r => r.Path))), 14), Ui.Auto));

        // Staged and unstaged lists split the column into two equal halves.
        var changesPane = new Grid { Padding = new Thickness(4, 0, 4, 4) };
        changesPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        changesPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        changesPane.Children.Add(stagedList);
        Grid.SetRow(unstagedList, 1);
        changesPane.Children.Add(unstagedList);

        var diffHistoryPivot = new Pivot();
        var diffPane = new Grid();
        diffPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        diffPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _diffTitle.Margin = new Thickness(10, 4, 10, 4);
        diffPane.Children.Add(_diffTitle);
        Grid.SetRow(_diff, 1);
        diffPane.Children.Add(_diff);
        diffHistoryPivot.Items.Add(new PivotItem { Header = new TextBlock { Text = AppText.T("Diff"), FontSize = 13 }, Content = diffPane, Margin = new Thickness(0) });
        diffHistoryPivot.Items.Add(new PivotItem { Header = new TextBlock { Text = AppText.T("History"), FontSize = 13 }, Content = history, Margin = new Thickness(0) });

        // Column 0 is a fixed 260 for the commit bar, column 1 the change lists, column 2 a
        // one-pixel divider, column 3 the pivot at 1.3 times column 1; row 0 holds the toolbar.
        _repository.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        _repository.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _repository.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _repository.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        _repository.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _repository.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _sync.VerticalAlignment = VerticalAlignment.Center;
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Padding = new Thickness(6, 4, 6, 2),
            Spacing = 4,
            Children =
            {
                new FontIcon { Glyph = "\uE8AB", FontSize = 13, Foreground = ThemeService.Brush("PyGoldBrush") },
                _branches,
                Ui.IconButton("\uE72C", AppText.T("Refresh"), (_, _) => RefreshAsync(), 14),
                Ui.TextButton(AppText.T("Fetch"), (_, _) => FetchAsync()),
                Ui.TextButton(AppText.T("Pull"), (_, _) => PullAsync(), icon: "\uE896"),
                Ui.TextButton(AppText.T("Push"), (_, _) => PushAsync(), icon: "\uE898"),
                _busy, _sync,
            },
        };
        Grid.SetColumnSpan(toolbar, 4);
        _repository.Children.Add(toolbar);
        Grid.SetRow(commitBar, 1);
        _repository.Children.Add(commitBar);
        Grid.SetRow(changesPane, 1);
        Grid.SetColumn(changesPane, 1);
        _repository.Children.Add(changesPane);
        var divider = new Border { Width = 1, Background = ThemeService.Brush("PyBorderBrush") };
        Grid.SetRow(divider, 1);
        Grid.SetColumn(divider, 2);
        _repository.Children.Add(divider);
        Grid.SetRow(diffHistoryPivot, 1);
        Grid.SetColumn(diffHistoryPivot, 3);
        _repository.Children.Add(diffHistoryPivot);

        var initButton = Ui.TextButton(AppText.T("Initialize Repository"), (_, _) => InitAsync(), icon: "\uE710", primary: true);
        _noRepository = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Both the message and the second child are chosen once here, so they reflect whether Git
        // was found when the panel was built.
        _noRepository.Children.Add(new TextBlock { Text = GitClient.FindGit() is null ? AppText.T("Git for Windows is not installed.") : AppText.T("Not a Git repository"), HorizontalAlignment = HorizontalAlignment.Center });
        _noRepository.Children.Add(GitClient.FindGit() is null
            ? new HyperlinkButton { Content = AppText.T("Download Git for Windows"), NavigateUri = new Uri("https://git-scm.com/download/win"), HorizontalAlignment = HorizontalAlignment.Center }
            : initButton);
        _noRepository.Visibility = Visibility.Collapsed;

        // Both views sit in the same grid cell; RefreshAsync makes exactly one of them visible.
        Content = new Grid { Children = { _repository, _noRepository } };
        _model.PropertyChanged += (_, e) =>
        { if (e.PropertyName == nameof(WorkspaceModel.GitStatus)) { ApplyStatus(); } };
        // The first refresh runs when the panel is loaded, without being awaited.
        Loaded += (_, _) => _ = RefreshAsync();
    }


    public void FocusPrimary() => _message.Focus(FocusState.Programmatic);

    /// <summary>
    /// Builds a ListView over one change collection; both lists share these handlers and rely on
    /// each row's StagedSection to know which list it came from.
    /// </summary>
    private ListView ChangeList(ObservableCollection<GitChangeRow> source)
    {
        var list = new ListView { ItemsSource = source, ItemTemplate = Templates.Get("GitChangeRowTemplate"), IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.Single };
        list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        list.ItemClick += async (_, e) => { if (e.ClickedItem is GitChangeRow row) { await ShowDiffAsync(row); } };
        // Double-tap uses the selected item, which the first tap of the double-tap has already
        // selected.
        list.DoubleTapped += (_, _) => { if (list.SelectedItem is GitChangeRow row) { _ = OpenChangeAsync(row.Path); } };
        list.RightTapped += (_, e) =>
        {
            // The row is taken from the DataContext of the element under the pointer, not from the
            // selection, so the menu acts on the row that was right-clicked.
            var target = (e.OriginalSource as FrameworkElement)?.DataContext;
            if (target is not GitChangeRow row) { return; }
            var menu = new MenuFlyout();

            void Add(string text, Func<Task> action)
            {
                var item = new MenuFlyoutItem { Text = text };
                item.Click += async (_, _) => await action();
                menu.Items.Add(item);
            }

            // Staged rows offer Unstage; other rows offer Stage through the public StageAsync,
            // which also goes through Report.
            if (row.StagedSection) { Add(AppText.T("Unstage"), () => Report(_model.Git.UnstageAsync(new[] { row.Path }))); }
            else { Add(AppText.T("Stage"), () => StageAsync(new[] { row.Path })); }

            Add(AppText.T("Open File"), () => OpenChangeAsync(row.Path));
            // Discard is offered only for unstaged rows that Git already tracks.
            if (!row.StagedSection && row.Change.Kind is not GitChangeKind.Untracked)
            { Add(AppText.T("Discard Changes"), () => DiscardAsync(new[] { row.Path })); }
            menu.ShowAt(list, e.GetPosition(list));
        };
        return list;
    }

    /// <summary>
    /// Order matters: detect the repository, refresh status, rebuild branches under the guard flag,
    /// then reload history.
    /// </summary>
    public async Task RefreshAsync()
    {
        // The FindGit check comes first, so IsRepositoryAsync is not run when Git cannot be found.
        bool isRepository = GitClient.FindGit() is not null && await _model.Git.IsRepositoryAsync();
        _repository.Visibility = isRepository ? Visibility.Visible : Visibility.Collapsed;
        _noRepository.Visibility = isRepository ? Visibility.Collapsed : Visibility.Visible;
        if (!isRepository) { return; }

        // The change lists are refilled by ApplyStatus when the model raises PropertyChanged for
        // GitStatus during this refresh.
        await _model.RefreshGitAsync();

        var branches = await _model.Git.BranchesAsync();
        _updatingBranches = true;
        // Content labels remote branches for display, while Tag keeps the raw name that checkout
        // uses.
        var items = branches.Select(b => new ComboBoxItem
        {
            Content = b.IsRemote ? AppText.F($"{b.Name} (remote)") : b.Name,
            Tag = b.Name,
        }).ToList();
        items.Add(new ComboBoxItem { Content = AppText.T("New Branch…"), Tag = "__new" });
        _branches.ItemsSource = items;
        // Selects the entry whose tag names the current branch; if none matches, the selection is
        // null and the placeholder shows the status branch name or nothing.
        _branches.SelectedItem = items.FirstOrDefault(i => branches.Any(b => b.IsCurrent && b.Name == (string?)i.Tag));
        _branches.PlaceholderText = _model.GitStatus.Branch ?? "";
        _updatingBranches = false;

        var commits = await _model.Git.LogAsync(200);
        _history.Clear();
        foreach (var commit in commits) { _history.Add(new CommitRow(commit)); }
    }

    private void ApplyStatus()
    {
        var status = _model.GitStatus;
        _staged.Clear();
        _unstaged.Clear();
        foreach (var change in status.Changes)
        {
            if (change.Staged) { _staged.Add(new GitChangeRow(change, StagedSection: true)); }
            // Untracked files always go to the unstaged list, whatever their Unstaged flag says.
            if (change.Unstaged || change.Kind is GitChangeKind.Untracked)
            { _unstaged.Add(new GitChangeRow(change, StagedSection: false)); }
        }

        // With upstream "origin/main", Ahead 2 and Behind 0 this reads "↑2 ↓0 · origin/main";
        // without an upstream it reads "No upstream branch" on a branch, or is empty when no
        // branch is known.
        _sync.Text = status.Upstream is null
            ? (status.Branch is null ? "" : AppText.T("No upstream branch"))
            : $"↑{status.Ahead} ↓{status.Behind} · {status.Upstream}";
    }

    private async Task ShowDiffAsync(GitChangeRow row)
    {
        _diffTitle.Text = row.Path + (row.StagedSection ? " (staged)" : "");
        // Untracked files skip DiffAsync; their content is read from disk instead.
        if (row.Change.Kind is GitChangeKind.Untracked)
        {
            string full = GitPaths.FromRepositoryRelative(row.Path, _model.Git.RepositoryRoot);
            // Contents are shown only for existing files under 512 KiB (524,288 bytes); missing or
            // larger files show just the heading.
            _diff.Text = File.Exists(full) && new FileInfo(full).Length < 512 * 1024
                ? AppText.T("New file\n\n") + await File.ReadAllTextAsync(full)
                : AppText.T("New file");
            return;
        }

        string diff = await _model.Git.DiffAsync(row.Path, row.StagedSection);
        // An empty diff result is replaced with a message so the pane never appears blank.
        _diff.Text = diff.Length == 0 ? AppText.T("No textual changes.") : diff;
    }

    /// <summary>
    /// Sets the message box and commits everything; the checks in CommitAsync still apply, so an
    /// empty message only opens a dialog.
    /// </summary>
    public async Task CommitAllAsync(string message)
    {
        _message.Text = message;
        await CommitAsync(all: true);
    }

    public Task OpenChangeAsync(string path)
        => _model.OpenFileAsync(GitPaths.FromRepositoryRelative(path, _model.Git.RepositoryRoot));

    public Task StageAsync(IEnumerable<string> paths) => Report(_model.Git.StageAsync(paths));

    /// <summary>
    /// Looks up the change by exact path in the current status; First throws
    /// InvalidOperationException if no change has that path.
    /// </summary>
    public Task ShowChangeDiffAsync(string path, bool staged)
        => ShowDiffAsync(new GitChangeRow(_model.GitStatus.Changes.First(c => c.Path == path), staged));
    public async Task CommitStagedAsync(string message)
    {
        _message.Text = message;
        await CommitAsync(all: false);
    }

    /// <summary>
    /// Steps: check message, check something is staged, save editors, stage all if asked, commit,
    /// retry once after an identity prompt, report, refresh.
    /// </summary>
    private async Task CommitAsync(bool all = false)
    {
        string message = _message.Text.Trim();
        if (message.Length == 0)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("Commit"), AppText.T("Write a commit message first."));
            return;
        }
        // A plain commit needs staged changes unless amending; an amend with nothing staged is
        // allowed.
        if (!all && _staged.Count == 0 && _amend.IsChecked != true)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("Commit"), AppText.T("Nothing is staged. Stage changes or use Commit All."));
            return;
        }
        // Unsaved editors are saved first so the commit includes their contents; if saving does
        // not succeed, nothing is committed.
        if (!await _model.SaveAllAsync()) { return; }

        if (all)
        {
            ProcessResult stage = await _model.Git.StageAllAsync();
            // A failed stage-all is reported with the title "Stage", and the commit is skipped;
            // Report also refreshes the status.
            if (!stage.Succeeded) { await Report(Task.FromResult(stage), AppText.T("Stage")); return; }
        }

        ProcessResult result = await _model.Git.CommitAsync(message, amend: _amend.IsChecked == true);
        // Git's missing-identity message is detected in the combined output; the user is asked for
        // a name and email, and the commit is retried once.
        if (!result.Succeeded && result.CombinedOutput.Contains("tell me who you are", StringComparison.OrdinalIgnoreCase))
        {
            if (await AskIdentityAsync())
            { result = await _model.Git.CommitAsync(message, amend: _amend.IsChecked == true); }
        }

        if (result.Succeeded)
        {
            _message.Text = "";
            _amend.IsChecked = false;
            // The status bar shows the first line of git's standard output for the new commit.
            _model.ShowStatus(result.StandardOutput.Split('\n').FirstOrDefault()?.Trim() ?? AppText.T("Committed"));
        }
        else
        {
            await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("Commit failed"), GitErrorText.Describe(result.CombinedOutput.Trim()));
        }

        // Runs after both success and failure so the lists, branches and history match the
        // repository.
        await RefreshAsync();
    }

    /// <summary>
    /// Asks for an author name and email; returns false on cancel, a blank name, or an email
    /// without '@', otherwise writes both settings and returns true.
    /// </summary>
    public async Task<bool> AskIdentityAsync()
    {
        var name = new TextBox { Header = AppText.T("Name"), PlaceholderText = "Ada Lovelace" };
        var email = new LiteralTextBox { Header = AppText.T("Email"), PlaceholderText = "ada@example.com" };
        var panel = new StackPanel { Spacing = 10, MinWidth = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = AppText.T("Git records an author name and email with every commit. They are saved in your Git settings for all repositories."),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(name);
        panel.Children.Add(email);
        var dialog = new ContentDialog
        {
            Title = AppText.T("Who is committing?"), Content = panel,
            PrimaryButtonText = AppText.T("Save and Commit"), CloseButtonText = AppText.T("Cancel"), DefaultButton = ContentDialogButton.Primary,
        };
        if (await Dialogs.ShowAsync(dialog, XamlRoot) != ContentDialogResult.Primary || name.Text.Trim().Length == 0 || !email.Text.Contains('@'))
        { return false; }

        // "--global" writes to the user-level Git settings, so the identity applies to every
        // repository, as the dialog text says.
        await _model.Git.RunAsync(new[] { "config", "--global", "user.name", name.Text.Trim() });
        await _model.Git.RunAsync(new[] { "config", "--global", "user.email", email.Text.Trim() });
        return true;
    }
    /// <summary>
    /// An empty list returns without a prompt; for three paths the prompt reads "Discard the
    /// changes in 3 file(s)?", and only a confirmed prompt runs the discard.
    /// </summary>
    private async Task DiscardAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) { return; }
        if (!await Dialogs.ConfirmAsync(XamlRoot, AppText.T("Discard changes?"), AppText.F($"Discard the changes in {paths.Count} file(s)? This cannot be undone."), AppText.T("Discard"), destructive: true))
        { return; }
        await Report(_model.Git.DiscardAsync(paths));
    }

    /// <summary>
    /// Fetch and Pull pass a summary function, so success shows its text instead of the last output
    /// line.
    /// </summary>
    public Task FetchAsync() => Report(_model.Git.FetchAsync(), AppText.T("Fetch"), GitSummaries.Fetch);
    public Task PullAsync() => Report(_model.Git.PullAsync(), AppText.T("Pull"), GitSummaries.Pull);

    public async Task PushAsync()
    {
        var status = _model.GitStatus;
        // When the branch has no upstream, the push asks to set one for the current branch.
        await Report(_model.Git.PushAsync(setUpstream: status.Upstream is null, branch: status.Branch), AppText.T("Push"), GitSummaries.Push);
    }

    /// <summary>
    /// Report refreshes only the Git status; RefreshAsync is still needed to swap the fallback
    /// panel for the repository view.
    /// </summary>
    public async Task InitAsync()
    {
        await Report(_model.Git.InitAsync());
        await RefreshAsync();
    }

    /// <summary>
    /// The operation is already running when passed in; this awaits it with the busy ring shown,
    /// then reports and refreshes the model's Git status whether it failed or not.
    /// </summary>
    private async Task Report(Task<ProcessResult> operation, string? title = null,
        Func<ProcessResult, string>? summary = null)
    {
        _busy.IsActive = true;
        ProcessResult result = await operation;
        _busy.IsActive = false;
        if (!result.Succeeded)
        {
            // Failure dialogs are titled "Git" when no title is given, otherwise "<title> failed",
            // e.g. "Push failed".
            await Dialogs.ShowMessageAsync(XamlRoot, title is null ? "Git" : AppText.F($"{title} failed"), GitErrorText.Describe(result.CombinedOutput.Trim()));
        }
        else if (summary is not null)
        {
            _model.ShowStatus(summary(result));
        }
        else if (title is not null)
        {
            // With a title but no summary, success shows the title and the last line of output,
            // e.g. "Stage: <last line>"; with neither, nothing is shown.
            _model.ShowStatus($"{title}: {result.CombinedOutput.Trim().Split('\n').LastOrDefault()}");
        }

        await _model.RefreshGitAsync();
    }

    /// <summary>
    /// Four newline-separated parts: the sync line, one "staged &lt;Letter&gt; &lt;path&gt;" line
    /// per staged row, one "changed &lt;Letter&gt; &lt;path&gt;" line per unstaged row, then commit
    /// subjects.
    /// </summary>
    public string SummaryText => _sync.Text + "\n"
        + string.Join("\n", _staged.Select(r => $"staged {r.Letter} {r.Path}")) + "\n"
        + string.Join("\n", _unstaged.Select(r => $"changed {r.Letter} {r.Path}")) + "\n"
        + string.Join("\n", _history.Select(c => c.Subject));

    /// <summary>
    /// Anonymous snapshot of panel state; Changes comes from the model's status rather than from
    /// the displayed lists.
    /// </summary>
    public object AutomationState => new
    {
        RepositoryRoot = _model.Git.RepositoryRoot,
        DiffText = _diff.Text,
        IsBusy = _busy.IsActive,
        MessageText = _message.Text,
        Changes = _model.GitStatus.Changes,
    };
}
