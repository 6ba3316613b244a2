/*
 * Shows a tabbed browser over the learning catalog, which is loaded once at construction, with one
 * pivot page per item kind listing that kind's items. Clicking a row finds its catalog item again
 * and opens it. Starters are copied into the default projects folder and opened as a new project.
 * Every other kind is copied into the current project's learn folder, after the user confirms, and
 * opened in its workspace. The examples page also shows a dependency note and a link to the
 * packages dock.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Learn;
using PyEditor.Core.Localization;
using PyEditor.Core.Packages;
using PyEditor.Core.Projects;
using PyEditor.Core.Tools;
using PyEditor.Desktop;

namespace PyEditor.App.Panels;

public sealed class LearnPanel : UserControl
{
    private readonly ProjectWindow _window;
    private readonly IReadOnlyList<LearnItem> _items;
    private readonly Pivot _pivot;

    public LearnPanel(ProjectWindow window)
    {
        _window = window;
        _items = LearnCatalog.Load(AppServices.Paths);
        _pivot = new Pivot { Margin = new Thickness(0, -6, 0, 0) };
        // Page order matters: ShowExamples selects index 1, which is the Examples page added here
        // second.
        _pivot.Items.Add(Page(AppText.T("Lessons"), LearnItemKind.Lesson, "\uE7BE"));
        _pivot.Items.Add(Page(AppText.T("Examples"), LearnItemKind.Example, "\uE943"));
        _pivot.Items.Add(Page(AppText.T("Starters"), LearnItemKind.Starter, "\uE8B7"));
        _pivot.Items.Add(Page(AppText.T("Guide"), LearnItemKind.AiGuide, "\uE82D"));
        Content = Ui.Panel(Ui.Header(AppText.T("Learn")), _pivot);
    }

    /// <summary>
    /// Index 1 matches the second page added in the constructor, so reordering those Add calls
    /// changes which tab this shows.
    /// </summary>
    public void ShowExamples() => _pivot.SelectedIndex = 1;

    private PivotItem Page(string title, LearnItemKind kind, string glyph)
    {
        // Each row is built once from the catalog loaded in the constructor. It gets the kind's
        // localized name as its label and this page's glyph, and the rows are not rebuilt
        // afterwards.
        var rows = _items.Where(i => i.Kind == kind)
            .Select(i => new LearnRow(i.Title, i.Summary, i.SourcePath, AppText.T(kind.ToString()), glyph)).ToList();
        var list = new ListView
        {
            ItemsSource = rows,
            ItemTemplate = Templates.Get("LearnRowTemplate"),
            IsItemClickEnabled = true,
            SelectionMode = ListViewSelectionMode.None
        };
        list.ItemClick += async (_, e) =>
        {
            if (e.ClickedItem is LearnRow row)
            {
                // Rows carry only the source path, so the catalog item is found again by path; two
                // items sharing a path would always open the first. A copy that fails (a missing
                // source, a read-only project folder) is reported.
                try { await OpenAsync(_items.First(i => i.SourcePath == row.Path)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Dialogs.ShowMessageAsync(XamlRoot, row.Title, ex.Message); }
            }
        };
        // On the examples page the list sits in a StackPanel inside a ScrollViewer, which gives it
        // unbounded height. MaxHeight gives the list a finite height of its own below the caption
        // and link.
        if (kind == LearnItemKind.Example)
        {
            var deps = Ui.Caption(AppText.T("Scripts run with this project's selected interpreter. Bundled Python includes NumPy, requests and Beautiful Soup; pandas is available on x64 and ARM64. For another interpreter, install numpy for Numpy Basics, pandas for Pandas DataFrames, requests for Web Requests, and requests plus beautifulsoup4 for Web Scraping. pandas has no x86 (win32) wheel."), true);
            var installLink = new HyperlinkButton
            {
                Content = new TextBlock { Text = AppText.T("Open Packages to install example dependencies"), TextWrapping = TextWrapping.Wrap },
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0)
            };
            AutomationProperties.SetName(installLink, AppText.T("Open Packages to install example dependencies"));
            // Opens the packages dock by its key so the listed dependencies can be installed
            // there.
            installLink.Click += (_, _) => _window.ShowDock("packages", false);
            list.MaxHeight = 480;
            var examplePage = new PivotItem
            {
                Header = new TextBlock { Text = title, FontSize = 13 },
                Margin = new Thickness(0)
            };
            var examplePanel = new ScrollViewer();
            var exampleStack = new StackPanel { Spacing = 8, Margin = new Thickness(10, 4, 10, 4) };
            exampleStack.Children.Add(deps);
            exampleStack.Children.Add(installLink);
            exampleStack.Children.Add(list);
            examplePanel.Content = exampleStack;
            examplePage.Content = examplePanel;
            return examplePage;
        }
        return new PivotItem
        {
            Content = list,
            Header = new TextBlock { Text = title, FontSize = 13 },
            Margin = new Thickness(0)
        };
    }

    /// <summary>
    /// The user always edits a copy, never the catalog source file itself.
    /// </summary>
    private async Task OpenAsync(LearnItem item)
    {
        var model = _window.Workspace;
        if (item.Kind == LearnItemKind.Starter)
        {
            // The copied folder opens as a new project. Its main.py is opened too only when the
            // starter has one; otherwise null opens just the folder.
            var folder = LearnCatalog.CopyStarterProject(item, AppServices.DefaultProjectsFolder);
            var main = Path.Combine(folder, "main.py");
            WindowManager.OpenProject(folder, File.Exists(main) ? main : null);
            return;
        }
        var learnFolder = Path.Combine(model.Project.Root, "learn");
        // Only the file name is kept, so sources with the same name in different catalog folders
        // map to one target, and the later one opens the earlier one's copy.
        var target = Path.Combine(learnFolder, Path.GetFileName(item.SourcePath));
        // An existing copy is opened without asking and is never overwritten, so earlier edits
        // survive a later click.
        if (!File.Exists(target))
        {
            if (!await Dialogs.ConfirmAsync(XamlRoot!, item.Title,
                AppText.F($"Copy “{Path.GetFileName(item.SourcePath)}” into this project's learn folder so you can edit and run it?"),
                AppText.T("Copy and Open"), destructive: false))
            {
                return;
            }
            // CreateDirectory does nothing when the folder exists. Copy failures propagate to the
            // click handler, which reports IO and access errors.
            Directory.CreateDirectory(learnFolder);
            File.Copy(item.SourcePath, target);
        }
        await model.OpenFileAsync(target);
        // AI guide items also open the preview pane on the right once the file is open.
        if (item.Kind == LearnItemKind.AiGuide)
        {
            _window.ShowRight("preview");
        }
    }

}
