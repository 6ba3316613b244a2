/*
 * Hosts the settings categories in a single window. Show creates the instance on its first call,
 * registers it with TelemetryWindows, picks a section and brings the window forward. Closing the
 * window saves its bounds and clears the static instance, so the next Show builds a new window.
 * Select drives the NavigationView, whose SelectionChanged handler calls Render, and Render
 * records CurrentSection and puts the page from SettingsPages into the scroll pane. The static
 * automation helpers reach into the current window's tree to inspect or change controls, and they
 * report failure when the window is closed or the control is missing.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Localization;

using System.Linq;

namespace PyEditor.App.Views.Settings;

/// <summary>
/// Settings is an independent native window rather than a replacement for the
/// editor surface. A left navigation rail holds every category; the active one
/// fills a scrollable pane. The window is a singleton: reopening it
/// brings the existing one forward instead of stacking duplicates.
/// </summary>
public sealed class SettingsWindow : Window
{
    // Category tag → (navigation glyph, title).
    public static readonly (string Tag, string Glyph, string Title)[] Sections =
    [
        ("general", "\uE713", AppText.T("General")),
        ("appearance", "\uE790", AppText.T("Appearance")),
        ("editing", "\uE70F", AppText.T("Editing")),
        ("tools", "\uE8A9", AppText.T("Tool Windows")),
        ("ai", "\uE99A", AppText.T("AI Providers")),
        ("python", "\uE943", AppText.T("Python Runtime")),
        ("accounts", "\uE77B", AppText.T("Source Accounts")),
        ("support", "\uE897", AppText.T("Feedback & Support")),
    ];

    /// <summary>
    /// The one open window, or null when none is open. It is cleared in the Closed handler.
    /// </summary>
    static SettingsWindow? _instance;

    readonly NavigationView _navigation;
    /// <summary>
    /// Scroll pane that is the NavigationView's content. Render swaps the active page into it.
    /// </summary>
    readonly ScrollViewer _detail;

    SettingsWindow()
    {
        _detail = new ScrollViewer { Padding = new Thickness(28, 8, 28, 24), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Title = AppText.T("Settings");

        var titleBar = new Grid
        {
            Height = 40, Padding = new Thickness(16, 0, 0, 0),
            Background = new SolidColorBrush(Colors.Transparent),
            Children = { new TextBlock { Text = AppText.T("Settings"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeService.Brush("PyMutedTextBrush") } },
        };

        _navigation = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left, IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed, IsPaneToggleButtonVisible = false,
            OpenPaneLength = 240, Content = _detail,
        };
        // Each Sections entry becomes a menu item whose Tag is the section id that Select and
        // Render match on. Menu order follows Sections, so item 0, general, is the fallback.
        foreach (var (tag, glyph, title) in Sections)
            _navigation.MenuItems.Add(new NavigationViewItem { Content = title, Tag = tag, Icon = new FontIcon { Glyph = glyph } });
        // Only items carrying a string tag cause a render. Any other selection is ignored.
        _navigation.SelectionChanged += (_, args) => { if (args.SelectedItem is NavigationViewItem { Tag: string tag }) Render(tag); };

        Content = new Grid
        {
            Background = ThemeService.Brush("PyCanvasBrush"),
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children = { titleBar, _navigation.With(row: 1) },
        };

        // Falls back to 760 by 600 when no saved bounds exist; only the position is reused, since
        // the size is not written back.
        var (x, y, width, height) = WindowChrome.LoadBounds(760, 600);
        WindowChrome.Configure(this, titleBar, width, height, 600, 480, tallTitleBar: true, x: x, y: y);
        // Clearing _instance here is what lets a later Show open a fresh window instead of reusing
        // a closed one.
        Closed += (_, _) => { WindowChrome.SaveBounds(this); _instance = null; };
    }

    /// <summary>Opens Settings on a specific section.</summary>
    public static void Show(string? section = null)
    {
        if (_instance is null) { _instance = new SettingsWindow(); TelemetryWindows.Observe(_instance); }
        // The section is chosen in this order: the requested section, then the page already
        // showing, then general. A fresh window has no CurrentSection, so it opens on general when
        // no section is given.
        _instance.Select(section ?? _instance.CurrentSection ?? "general");
        _instance.Activate();
        WindowChrome.BringToFront(_instance);
    }

    public string? CurrentSection { get; private set; }

    public static void CloseForAutomation() => _instance?.Close();
    /// <summary>
    /// Returns an error object instead of null when no window is open.
    /// </summary>
    public static object InspectForAutomation() =>
        _instance?.Content is FrameworkElement root ? AccessibilityInspection.Read(root) : new
        {
            Error = "Settings is closed",
        };

    /// <summary>
    /// The language item is matched by its Tag, which holds the setting value, not by the text it
    /// shows. The method returns false when the window is closed, the combo is missing, or no item
    /// has that tag. Once item is found, combo is known to be non-null.
    /// </summary>
    public static bool SelectLanguageForAutomation(string tag)
    {
        if (_instance?.Content is not FrameworkElement root) return false;
        var combo = AccessibilityInspection.Elements(root).OfType<ComboBox>().FirstOrDefault(control => AutomationProperties.GetAutomationId(control) == "settings.language");
        var item = combo?.Items.OfType<ComboBoxItem>().FirstOrDefault(choice => choice.Tag is string value && value == tag);
        if (item is null) return false;
        combo!.SelectedItem = item;
        return true;
    }

    /// <summary>
    /// Returns true whenever the selector exists, whatever index is passed.
    /// </summary>
    public static bool SelectCredentialsForAutomation(int index)
    {
        if (_instance?.Content is not FrameworkElement root) return false;
        var selector = AccessibilityInspection.Elements(root).OfType<RadioButtons>().FirstOrDefault(control => AutomationProperties.GetAutomationId(control) == "ai.credentials");
        if (selector is null) return false;
        selector.SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// Walks only the active page and collects every descendant, without the collapsed-subtree
    /// skipping that Elements applies. The combo is matched by its automation Name rather than by
    /// its automation id. When the window is closed, nothing is enqueued, so the not-found error is
    /// returned.
    /// </summary>
    public static object SelectOllamaContext(int length)
    {
        var pending = new Queue<DependencyObject>();
        var nodes = new List<DependencyObject>();
        if (_instance?._detail.Content is DependencyObject content) pending.Enqueue(content);
        while (pending.TryDequeue(out var node))
        {
            nodes.Add(node);
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                pending.Enqueue(VisualTreeHelper.GetChild(node, i));
        }

        var combo = nodes.OfType<ComboBox>()
            .FirstOrDefault(combo => AutomationProperties.GetName(combo) == "Ollama context length");
        if (combo is not null)
        {
            // Every item's Tag must be a boxed int for these casts to succeed.
            var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (int)item.Tag == length);
            if (item is null) return new { Error = "context choice unavailable" };
            combo.SelectedItem = item;
            // Impact is the caption's text read right after the selection is set. It is null when
            // no TextBlock named OllamaContextCaption exists.
            var caption = nodes.OfType<TextBlock>().FirstOrDefault(text => text.Name == "OllamaContextCaption");
            return new
            {
                Selected = (int)item.Tag,
                Options = combo.Items.OfType<ComboBoxItem>().Select(item => new
                {
                    Name = item.Content.ToString(), Value = (int)item.Tag,
                }).ToArray(),
                Impact = caption?.Text,
            };
        }
        return new { Error = "Ollama context control not found" };
    }

    /// <summary>
    /// An unknown id falls back to the first menu item. Setting the already selected item would not
    /// raise SelectionChanged, so in that case Render is called directly to rebuild the page.
    /// </summary>
    void Select(string id)
    {
        var target = _navigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => (string?)i.Tag == id)
            ?? (NavigationViewItem)_navigation.MenuItems[0];
        if (_navigation.SelectedItem == target)
            Render((string)target.Tag);
        else
            _navigation.SelectedItem = target;
    }

    void Render(string id)
    {
        CurrentSection = id;
        // General covers both "general" and any id not listed here.
        _detail.Content = id switch
        {
            "appearance" => SettingsPages.Appearance(),
            "editing" => SettingsPages.Editing(),
            "tools" => SettingsPages.ToolWindows(),
            "ai" => SettingsPages.AiProviders(),
            "python" => SettingsPages.PythonRuntime(),
            "accounts" => SettingsPages.SourceAccounts(),
            "support" => SettingsPages.Support(),
            _ => SettingsPages.General(),
        };
        // Jumps back to the top so the new page does not open at the previous page's scroll
        // offset.
        _detail.ChangeView(null, 0, null, disableAnimation: true);
    }
}
