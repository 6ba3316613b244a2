using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Learn;
using PyEditor.Core.Localization;
using PyEditor.Desktop;
using Windows.System;

namespace PyEditor.App;

/// <summary>
/// The start screen, shown while no project is open: recent and starter projects with a search
/// box, and the ways to get a project (new, open folder, clone, a Learn starter). Opening a
/// project closes it.
/// </summary>
public sealed class LauncherWindow : Window
{
    private readonly TextBox _search;
    private readonly ListView _projects;
    private readonly TextBlock _empty;
    private readonly Button _clearRecent;
    private IReadOnlyList<ProjectCard> _cards = [];
    private IReadOnlyList<ProjectCard> _shown = [];

    public LauncherWindow()
    {
        Title = AppText.T("Welcome to Py Editor");
        var titleBar = new Grid { Height = 40, Padding = new Thickness(16, 0, 0, 0), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        titleBar.Children.Add(new TextBlock { Text = "Py Editor", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeService.Brush("PyMutedTextBrush") });

        _search = new LiteralTextBox { PlaceholderText = AppText.T("Search projects"), Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(_search, AppText.T("Search projects"));
        // Each keystroke filters the cards already loaded; nothing is read from the catalog until
        // the next Reload.
        _search.TextChanged += (_, _) => ShowCards();
        _search.KeyDown += OnSearchKeyDown;
        _projects = new ListView { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };
        AutomationProperties.SetName(_projects, AppText.T("Recent projects"));
        // ClickedItem is the item's content (the card's grid), which carries the card like the item does.
        _projects.ItemClick += (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: ProjectCard card }) Open(card); };
        _empty = Ui.Caption(AppText.T("No recent projects. Create one, open a folder, or start from Learn."), wrap: true);
        _clearRecent = Ui.TextButton(AppText.T("Clear Recent"), (_, _) => InvokeClearRecent(), "\uE74D");

        var recent = new Grid { RowSpacing = 4 };
        recent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        recent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        recent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        recent.Children.Add(Ui.Columns((Ui.Section(AppText.T("Projects")), Ui.Star), (_clearRecent, Ui.Auto)));
        recent.Children.Add(_search.With(row: 1));
        recent.Children.Add(_empty.With(row: 2));
        // The caption and the list share row 2. The caption is collapsed whenever any cards exist,
        // so both are never shown with content.
        recent.Children.Add(_projects.With(row: 2));

        var actions = new StackPanel { Spacing = 8, Width = 260 };
        actions.Children.Add(new TextBlock { Text = "Py Editor", FontSize = 28, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        actions.Children.Add(Ui.Caption(AppText.T("A Python IDE with a bundled Python runtime and offline tools."), wrap: true));
        actions.Children.Add(Action(Ui.TextButton(AppText.T("New Project…"), (_, _) => _ = ShowNewProjectAsync(), "\uE710", primary: true)));
        actions.Children.Add(Action(Ui.TextButton(AppText.T("Open Folder…"), (_, _) => _ = OpenFolderAsync(), "\uE8DA")));
        actions.Children.Add(Action(Ui.TextButton(AppText.T("Clone Repository…"), (_, _) => _ = CloneAsync(), "\uE8AB")));
        actions.Children.Add(Ui.Section(AppText.T("Learn")));
        // The Learn starters are read once, here. Only the recent list is reloaded on activation.
        foreach (var starter in LearnCatalog.Load(AppServices.Paths).Where(item => item.Kind == LearnItemKind.Starter))
        {
            var button = Action(Ui.TextButton(starter.Title, (_, _) => OpenStarter(starter), "\uE7BE"));
            ToolTipService.SetToolTip(button, starter.Summary);
            actions.Children.Add(button);
        }

        var body = new Grid { ColumnSpacing = 32, Padding = new Thickness(32, 8, 32, 24) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(new ScrollViewer { Content = actions });
        body.Children.Add(recent.With(column: 1));

        var root = new Grid { Background = ThemeService.Brush("PyCanvasBrush") };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(titleBar);
        root.Children.Add(body.With(row: 1));
        Content = root;

        WindowChrome.Configure(this, titleBar, 980, 640, 760, 480, false);
        // The catalog changes while the start screen is open (a project opened or registered
        // elsewhere), so the list is reloaded whenever the window comes back.
        Activated += (_, args) => { if (args.WindowActivationState != WindowActivationState.Deactivated) Reload(); };
        Reload();
    }

    /// <summary>The search and list state, for automation.</summary>
    public object SearchState => new
    {
        Query = _search.Text,
        Results = _shown.Select(card => new { card.Name, card.Path, card.IsStarter }).ToArray(),
        Selected = _projects.SelectedIndex,
        ClearRecentEnabled = _clearRecent.IsEnabled,
    };

    /// <summary>
    /// Setting Text raises TextChanged, so the list is filtered just as if the query had been
    /// typed.
    /// </summary>
    public void SetSearchQuery(string query) => _search.Text = query;

    /// <summary>Moves the list selection, as the arrow keys in the search box do; it stays within the list.</summary>
    public void MoveSearchSelection(int delta)
    {
        // Math.Clamp throws when its upper bound is below its lower bound, so an empty list would
        // give a range of 0 to -1; this return avoids that.
        if (_shown.Count == 0) return;
        // SelectedIndex is -1 when nothing is selected, so Down then picks the first card. Both
        // ends hold: with 5 cards, index 4 plus 1 stays 4, and index 0 minus 1 stays 0.
        _projects.SelectedIndex = Math.Clamp(_projects.SelectedIndex + delta, 0, _shown.Count - 1);
        _projects.ScrollIntoView(_projects.SelectedItem);
    }

    /// <summary>Opens the selected project, or the first match when nothing is selected (Enter in the search box).</summary>
    public void OpenSearchSelection()
    {
        // Math.Max turns the unselected index -1 into the first match.
        if (_shown.Count > 0) Open(_shown[Math.Max(_projects.SelectedIndex, 0)]);
    }

    /// <summary>Forgets the recent list; project folders stay on disk.</summary>
    public void InvokeClearRecent()
    {
        AppServices.Catalog.ClearRecent();
        Reload();
    }

    public async Task ShowNewProjectAsync()
    {
        var dialog = new NewProjectDialog(this);
        await Dialogs.ShowAsync(dialog, Content.XamlRoot);
        // Nothing opens when the dialog closes without creating a project.
        if (dialog.CreatedProject is { } folder)
            WindowManager.OpenProject(folder, dialog.FileToOpen);
    }

    /// <summary>Clones into <paramref name="folder"/> and opens the clone; git's output is shown when it fails.</summary>
    public async Task CloneRepositoryAsync(string repository, string folder)
    {
        var clone = await RepositoryCloner.CloneAsync(repository, folder);
        if (clone.Result.Succeeded)
            WindowManager.OpenProject(clone.Folder);
        else
            await Dialogs.ShowMessageAsync(Content.XamlRoot, AppText.T("Could not clone the repository"), clone.Result.CombinedOutput.Trim());
    }

    private async Task OpenFolderAsync()
    {
        if (await Dialogs.PickFolderAsync(this) is { } folder)
            WindowManager.OpenProject(folder);
    }

    /// <summary>Asks for a repository address and a folder (named after the repository in the projects folder).</summary>
    private async Task CloneAsync()
    {
        // The folder box is rewritten on every edit of the address, so a folder typed before the
        // address is replaced.
        var repository = new LiteralTextBox { Header = AppText.T("Repository URL"), PlaceholderText = "https://github.com/owner/project.git", MinWidth = 380 };
        var folder = new LiteralTextBox { Header = AppText.T("Folder"), Text = AppServices.DefaultProjectsFolder };
        repository.TextChanged += (_, _) =>
        {
            var name = repository.Text.Trim().TrimEnd('/').Split('/', '\\', ':').LastOrDefault() ?? "";
            if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            folder.Text = Path.Combine(AppServices.DefaultProjectsFolder, name);
        };
        var dialog = new ContentDialog
        {
            Title = AppText.T("Clone Repository"),
            Content = new StackPanel { Spacing = 12, Children = { repository, folder } },
            PrimaryButtonText = AppText.T("Clone"),
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel, or an address or folder that is blank after trimming, does nothing and shows no
        // message.
        if (await Dialogs.ShowAsync(dialog, Content.XamlRoot) == ContentDialogResult.Primary
            && repository.Text.Trim().Length > 0 && folder.Text.Trim().Length > 0)
            await CloneRepositoryAsync(repository.Text.Trim(), folder.Text.Trim());
    }

    /// <summary>A Learn starter is copied into the projects folder and opened at its main.py.</summary>
    private static void OpenStarter(LearnItem starter)
    {
        var folder = LearnCatalog.CopyStarterProject(starter, AppServices.DefaultProjectsFolder);
        var main = Path.Combine(folder, "main.py");
        // A starter without a main.py still opens, just with no file shown.
        WindowManager.OpenProject(folder, File.Exists(main) ? main : null);
    }

    private static void Open(ProjectCard card) => WindowManager.OpenProject(card.Path, card.FileToOpen);

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Down: MoveSearchSelection(1); break;
            case VirtualKey.Up: MoveSearchSelection(-1); break;
            case VirtualKey.Enter: OpenSearchSelection(); break;
            default: return;
        }
        // Only Up, Down and Enter are marked handled; every other key returns early and reaches
        // the text box as typing.
        e.Handled = true;
    }

    private void Reload()
    {
        _cards = ProjectCard.Load();
        // The cards can include starters, so the list may be full while the catalog has no recent
        // projects to clear.
        _clearRecent.IsEnabled = AppServices.Catalog.RecentProjects.Count > 0;
        ShowCards();
    }

    private void ShowCards()
    {
        _shown = ProjectCard.Filter(_cards, _search.Text.Trim());
        _projects.Items.Clear();
        foreach (var card in _shown)
            _projects.Items.Add(CardItem(card));
        // Every refilter selects the first match, so Up, Down and Enter in the search box start
        // from the top.
        if (_shown.Count > 0) _projects.SelectedIndex = 0;
        // The caption follows _cards, not _shown: a search with no matches leaves the list empty
        // without claiming there are no recent projects.
        _empty.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static ListViewItem CardItem(ProjectCard card)
    {
        var tile = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            Background = ThemeService.Brush(card.IsStarter ? "PyAccentSubtleBrush" : "PyRaisedBrush"),
            Child = new TextBlock { Text = card.Initials, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
        };
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = card.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = card.Description, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = ThemeService.Brush("PyMutedTextBrush") });
        text.Children.Add(new TextBlock { Text = card.Footer, FontSize = 11, Foreground = ThemeService.Brush(card.IsStarter ? "PyGoldBrush" : "PyMutedTextBrush") });
        var content = Ui.Columns((tile, Ui.Auto), (text, Ui.Star));
        // The ItemClick handler reads the card from this Tag, because it receives the content grid
        // rather than the item.
        content.Tag = card;
        var item = new ListViewItem { Content = content, Tag = card, Padding = new Thickness(8, 6, 8, 6) };
        AutomationProperties.SetName(item, card.ToString());
        ToolTipService.SetToolTip(item, card.Path);
        return item;
    }

    private static Button Action(Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        return button;
    }
}
