/*
 * Builds the WinUI content for each panel of the Settings window, one static method per page,
 * composed from SettingsUi's Page, Group, Row and Block helpers. Controls take their starting
 * values from SettingsUi.Current and write changes back through SettingsUi.Update from event
 * handlers. Those handlers capture local controls, so a later event can rewrite a caption, button
 * or status line created earlier in the same method. Several pages start asynchronous work without
 * awaiting it and return at once, so some captions show placeholder text until that work finishes:
 * probing the bundled Python, loading GitHub accounts and the Git identity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Assistant;
using PyEditor.Core.Git;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Python;
using PyEditor.Core.Settings;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using Windows.System;
using Windows.UI;

namespace PyEditor.App.Views.Settings;

// The panels of the top-level Settings window. Workspace settings (interpreter,
// analyzer, project commands) live with the project in Project Settings.
internal static class SettingsPages
{
    /// <summary>
    /// Target of the "Open Support Website" link on the Support page.
    /// </summary>
    public const string SupportUrl = "https://form.jotform.com/YOUR_FORM_ID";

    // The tool windows selection boxes, in the order sections appear.
    public static readonly (string Side, string Id, string Glyph, string Name)[] ToolWindowChoices =
    {
        (AppText.T("Left Sidebar"), "project", "\uE8B7", AppText.T("Project")),
        (AppText.T("Left Sidebar"), "search", "\uE721", AppText.T("Search Workspace")),
        (AppText.T("Left Sidebar"), "structure", "\uE8FD", AppText.T("Code Structure")),
        (AppText.T("Left Sidebar"), "pins", "\uE718", AppText.T("Pins")),
        (AppText.T("Left Sidebar"), "learn", "\uE7BE", AppText.T("Learn")),
        (AppText.T("Results Dock"), "run", "\uE768", AppText.T("Results (Run, Debug and Python Console)")),
        (AppText.T("Results Dock"), "tests", "\uE9D5", AppText.T("Tests and Coverage")),
        (AppText.T("Results Dock"), "profiler", "\uE9D2", AppText.T("Profiler")),
        (AppText.T("Results Dock"), "terminal", "\uE756", AppText.T("Terminal")),
        (AppText.T("Results Dock"), "problems", "\uE7BA", AppText.T("Diagnostics")),
        (AppText.T("Results Dock"), "packages", "\uE7B8", AppText.T("Packages")),
        (AppText.T("Results Dock"), "git", "\uE8AB", "Git"),
        (AppText.T("Right Sidebar"), "assistant", "\uE99A", AppText.T("AI Assistant")),
        (AppText.T("Right Sidebar"), "ollama", "\uE950", AppText.T("Ollama Models")),
        (AppText.T("Right Sidebar"), "environment", "\uE9F5", AppText.T("Project Environment")),
        (AppText.T("Right Sidebar"), "preview", "\uE7B3", AppText.T("Preview")),
    };

    // General is a launcher: the sections every user reaches for, language,
    // startup, learning, updates and the terminal.
    public static UIElement General()
    {
        // The first entry stores "system"; every other entry stores a language Tag, labelled with
        // its native name. So a user who picks the first entry gets "system" in settings rather
        // than a concrete tag.
        var language = SettingsUi.Picker(
            new[] { (AppText.T("Use Windows language"), "system") }.Concat(AppText.Languages.Select(item => (item.NativeName, item.Tag))),
            SettingsUi.Current.Language,
            value => SettingsUi.Update(settings => settings.Language = value),
            240);

        // The picker reads left to right whatever the application language.
        language.FlowDirection = FlowDirection.LeftToRight;
        // A stable automation id lets UI automation find this picker whatever language the labels
        // are shown in.
        AutomationProperties.SetAutomationId(language, "settings.language");
        // The toggle starts from the current sign-in registration, not from settings. Only access
        // and security failures are caught and logged; any other exception propagates out of the
        // handler.
        var startup = SettingsUi.Toggle(StartupRegistration.IsEnabled, enabled =>
        {
            try { StartupRegistration.SetEnabled(enabled); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
            {
                Log.Error("Start at sign-in could not be changed", exception);
            }
        });
        // With a project window open, Learn opens in that window's left sidebar and the window is
        // raised. With no project window, the launcher is shown instead.
        var learn = SettingsUi.Button(AppText.T("Open"), (_, _) =>
        {
            if (WindowManager.ActiveProject is { } project)
            {
                project.ShowLeft("learn");
                project.BringToFront();
            }
            else
            {
                WindowManager.ShowLauncher();
            }
        });

        // A null stored shell shows as an empty box, so the placeholder describes the default
        // order used when nothing is set.
        var shell = new LiteralTextBox
        {
            Text = SettingsUi.Current.TerminalShell ?? "",
            PlaceholderText = AppText.T("PowerShell 7, then Windows PowerShell"),
            Width = 300,
        };
        // Saved when focus leaves the box, not on every keystroke. Empty or whitespace-only text
        // is stored as null, which brings back the default. Any other text is trimmed, so "  pwsh
        // " is stored as "pwsh".
        shell.LostFocus += (_, _) => SettingsUi.Update(settings =>
            settings.TerminalShell = string.IsNullOrWhiteSpace(shell.Text) ? null : shell.Text.Trim());

        // A mutable list, because the Updates and Run & Terminal groups are appended after it is
        // built.
        List<UIElement> sections =
        [
            SettingsUi.Group(AppText.T("Language"), SettingsUi.Row(null, AppText.T("Application language"), language, AppText.T("Restart Py Editor to apply the language."))),
            SettingsUi.Group(AppText.T("Startup"), SettingsUi.Row("", AppText.T("Start Py Editor when you sign in"), startup)),
            SettingsUi.Group(AppText.T("Learning"), SettingsUi.Row("", AppText.T("Learn"), learn, AppText.T("Lessons, examples, starter projects and the Python guide."))),
            SettingsUi.Group(AppText.T("Settings Scope"), SettingsUi.Row("", AppText.T("Interpreter, analyzer, dependencies, and run configuration stay with each project. Open Project Settings from the workspace to change them."))),
        ];

        // Shows the stored time of the last check in local time, in the short general format.
        // Without a stored time it says the check has not run yet.
        var lastCheck = SettingsUi.Caption(SettingsUi.Current.LastUpdateCheck is { } last ? AppText.F($"Last checked {last.LocalDateTime:g}.") : AppText.T("Not checked yet."));
        sections.Add(SettingsUi.Group(
            AppText.T("Updates"),
            SettingsUi.Row("", AppText.T("Check for updates automatically"),
                SettingsUi.Toggle(SettingsUi.Current.CheckForUpdates, value => SettingsUi.Update(settings => settings.CheckForUpdates = value))),
            SettingsUi.Row(null, AppText.T("Check for updates now"),
                SettingsUi.Button(AppText.T("Check Now"), async (_, _) =>
                {
                    // After the check completes, the caption shows the current local time instead
                    // of re-reading the stored LastUpdateCheck value.
                    await UpdateService.CheckAsync(true, UpdateUi.Instance);
                    lastCheck.Text = AppText.F($"Last checked {DateTime.Now:g}.");
                })),
            SettingsUi.Block(lastCheck)));

        // The shell row's note describes where the terminal opens and how PATH is arranged; this
        // page only stores the shell text.
        sections.Add(SettingsUi.Group(AppText.T("Run & Terminal"),
            SettingsUi.Row("", AppText.T("Terminal shell"), shell, AppText.T("Opens in the project folder with the project's Python first on PATH.")),
            SettingsUi.Row("", AppText.T("Clear Run output before each run"),
                SettingsUi.Toggle(SettingsUi.Current.ClearRunOutputOnRun, value => SettingsUi.Update(settings => settings.ClearRunOutputOnRun = value)))));

        // The collected sections become the page's children in the order they were added.
        return SettingsUi.Page(AppText.T("General"), null, sections.ToArray());
    }

    // Appearance is a card gallery rather than a plain picker: each theme shows
    // its own palette in a miniature editor preview and the selected card
    // carries a check mark and a gold border.
    public static UIElement Appearance()
    {
        // Two equal star columns lay the theme cards out in pairs, with equal 14-pixel gaps
        // between rows and columns.
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Each card's theme, border and check icon are kept here so Refresh can restyle every card
        // after a selection.
        var cards = new List<(AppTheme Theme, Border Border, FontIcon Check)>();

        // Midnight, the dark theme, first; the other themes follow.
        var ordered = ThemePalette.All.OrderBy(palette => palette.Theme == AppTheme.Midnight ? 0 : 1);

        // Cards fill the grid row by row: column is index % 2 and row is index / 2. The third card
        // (index 2) lands in column 0, row 1. OrderBy is stable, so the themes after Midnight keep
        // their order from ThemePalette.All.
        var index = 0;
        foreach (var palette in ordered)
        {
            // ThemeCard returns the card and its check icon separately, because Refresh toggles
            // the icon while the card's border carries the selection colour.
            var (card, check) = ThemeCard(palette);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(card, index % 2);
            Grid.SetRow(card, index / 2);
            grid.Children.Add(card);
            cards.Add((palette.Theme, card, check));
            index++;
        }

        // Compares each card's theme with the stored theme. The match gets a visible check and the
        // gold border brush; every other card gets the plain border brush and a hidden check. If
        // the stored theme matches no card, no card is marked.
        void Refresh()
        {
            foreach (var (theme, border, check) in cards)
            {
                var selected = SettingsUi.Current.Theme == theme;
                check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                border.BorderBrush = ThemeService.Brush(selected ? "PyGoldBrush" : "PyBorderBrush");
            }
        }

        // Each handler captures the theme of its own iteration, because C# gives a foreach
        // variable a fresh binding on every pass.
        foreach (var (theme, border, _) in cards)
        {
            // The order matters. Refresh reads SettingsUi.Current.Theme, so the setting must be
            // updated first or the previous card would stay marked. Apply then restyles the
            // application with the new theme before the cards are redrawn.
            border.Tapped += (_, _) =>
            {
                SettingsUi.Update(settings => settings.Theme = theme);
                ThemeService.Apply(theme);
                Refresh();
            };
        }

        // Marks the stored theme before the page is first shown; without this call no card would
        // carry a border brush or check.
        Refresh();
        return SettingsUi.Page(AppText.T("Application Theme"), AppText.T("Choose the canvas used by the launcher, rails, panels, and workspace accents."), grid,
            SettingsUi.Row("\uE943", AppText.T("Each theme brings a matching source palette. Midnight uses the dark palette you pick in Editing settings.")));
    }

    // A miniature editor that previews the palette before it is applied, with
    // the theme's name and description under the preview.
    private static (Border Card, FontIcon Check) ThemeCard(ThemePalette palette)
    {
        // Wraps one fragment of sample code in a Run with a solid foreground of the given colour.
        Run Code(string text, Color color) => new() { Text = text, Foreground = new SolidColorBrush(color) };
        // The palette stores its colours as text; ThemeService.Parse turns them into Color values
        // for the preview brushes.
        var canvas = ThemeService.Parse(palette.Canvas);
        var panel = ThemeService.Parse(palette.Panel);
        var accent = ThemeService.Parse(palette.Accent);
        var gold = ThemeService.Parse(palette.Gold);
        // A fixed opaque colour for plain identifiers and punctuation, shared by every card
        // whatever its palette.
        var foreground = Color.FromArgb(255, 230, 237, 243);

        // One line of sample code, each run in its own colour.
        TextBlock Sample(params (string Text, Color Color)[] runs)
        {
            // Monospace family with a fallback: if the first font is missing, the second one named
            // is used.
            var text = new TextBlock { FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11 };
            foreach (var run in runs)
            {
                // Each tuple becomes a separately coloured Run, so one line can mix keyword, name
                // and plain colours.
                text.Inlines.Add(Code(run.Text, run.Color));
            }
            return text;
        }

        // Two sample lines: a function header and an indented return of an f-string. The string's
        // colour is fixed and does not come from the palette.
        var code = new StackPanel { Spacing = 2 };
        code.Children.Add(Sample(("def ", accent), ("greet", gold), ("(name):", foreground)));
        code.Children.Add(Sample(("    return ", accent), ("f\"Hi {name}\"", Color.FromArgb(255, 152, 195, 121))));

        // The preview canvas: a gutter in the panel colour with a gold dot,
        // beside a code panel carrying a two-pixel accent stripe.
        var snippet = new Grid { Height = 84, Background = new SolidColorBrush(canvas) };
        // A 22-pixel gutter column beside a star column that takes the remaining width for the
        // code panel.
        snippet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        snippet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Added without a column setting, so it sits in column 0 as the gutter; the dot is pinned
        // near the top, 10 pixels down.
        snippet.Children.Add(new Border { Background = new SolidColorBrush(panel), Child = new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(gold), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0) } });
        var editor = new Border
        {
            Background = new SolidColorBrush(panel),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(8),
            Padding = new Thickness(10, 8, 10, 8),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(0, 0, 0, 2),
            Child = code,
        };
        // The code panel goes into the star column, with 8 pixels of margin inside the canvas.
        Grid.SetColumn(editor, 1);
        snippet.Children.Add(editor);

        // Starts collapsed; Appearance's Refresh shows it only on the selected theme's card.
        var check = new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = ThemeService.Brush("PyGoldBrush"), Visibility = Visibility.Collapsed };

        // The title row carries the check mark of the selected theme.
        var titleRow = new Grid { ColumnSpacing = 8 };
        // The title takes the remaining width in a star column, and the check sits at its natural
        // size on the right.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new TextBlock { Text = palette.DisplayName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        Grid.SetColumn(check, 1);
        titleRow.Children.Add(check);

        // The card's 2-pixel border gets no brush here; Refresh assigns the gold or plain brush
        // according to the selection.
        var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Background = ThemeService.Brush("PyPanelBrush") };
        var box = new StackPanel();
        // Only the top corners of the preview are rounded, 8 inside the card's 10, so it fits the
        // card's rounded top edge.
        box.Children.Add(new Border { CornerRadius = new CornerRadius(8, 8, 0, 0), Child = snippet });
        // The description is passed through the translation lookup, while the display name above
        // is used as given.
        box.Children.Add(new StackPanel { Padding = new Thickness(12, 8, 12, 10), Spacing = 2, Children = { titleRow, SettingsUi.Caption(AppText.T(palette.Description)) } });
        card.Child = box;
        // Screen readers announce the card by its theme name, since the card itself has no text
        // role.
        AutomationProperties.SetName(card, palette.DisplayName);
        return (card, check);
    }

    // Editing gathers engine, shortcuts, surface, typography, palette and saving.
    public static UIElement Editing()
    {
        // Each keymap key serves as both label and stored value.
        var keymap = SettingsUi.Picker(AppSettings.KeybindingPaths.Keys.Select(key => (key, key)),
            SettingsUi.Current.Keybinding, value => SettingsUi.Update(settings => settings.Keybinding = value), minWidth: 160);
        // If the stored font is not a known code font, the picker shows "Cascadia Mono". The
        // stored value stays unchanged until the user picks a font.
        var font = SettingsUi.Picker(AppSettings.CodeFonts.Keys.Select(key => (key, key)),
            AppSettings.CodeFonts.ContainsKey(SettingsUi.Current.FontFamily) ? SettingsUi.Current.FontFamily : "Cascadia Mono",
            value => SettingsUi.Update(settings => settings.FontFamily = value), minWidth: 180);
        // Enumerable.Range(9, 32) yields 32 numbers starting at 9, so the sizes run from 9 to 40
        // inclusive. Each is stored as an integer.
        var size = SettingsUi.Picker(Enumerable.Range(9, 32).Select(number => (number.ToString(), number)),
            SettingsUi.Current.FontSize, value => SettingsUi.Update(settings => settings.FontSize = value), minWidth: 90);
        // Only the dark syntax palettes are listed here; the Appearance page's note says Midnight
        // uses this choice.
        var darkTheme = SettingsUi.Picker(SyntaxThemes.Dark.Select(theme => (theme.Name, theme.Theme)),
            SettingsUi.Current.DarkSyntaxTheme, value => SettingsUi.Update(settings => settings.DarkSyntaxTheme = value), minWidth: 200);

        // The caption starts with the note for the stored auto-save state and is rewritten
        // whenever the toggle changes.
        var saveCaption = SettingsUi.Caption(SaveFootnote(SettingsUi.Current.AutoSave));
        // Stores the new value and then swaps the footnote, so the explanation always matches the
        // toggle's position.
        var save = SettingsUi.Toggle(SettingsUi.Current.AutoSave, value =>
        {
            SettingsUi.Update(settings => settings.AutoSave = value);
            saveCaption.Text = SaveFootnote(value);
        });

        // The engine row carries no control, only the icon, label and note.
        return SettingsUi.Page(AppText.T("Editing"), null,
            SettingsUi.Group(AppText.T("Editor Engine"),
                SettingsUi.Row("\uE70F", AppText.T("Editing engine: ACE"), null,
                    AppText.T("The established web editor with completion, folding, and multiple cursors. The native TextKit engine is available only on macOS."))),
            SettingsUi.Group(AppText.T("Shortcuts"),
                SettingsUi.Row("\uE765", AppText.T("Keymap:"), keymap),
                SettingsUi.Block(SettingsUi.Caption(AppText.T("This changes ACE navigation and editing commands. Application shortcuts remain visible beside their commands in the menus.")))),
            SettingsUi.Group(AppText.T("Editor Surface"),
                SettingsUi.Row("\uE8EF", AppText.T("Show Line Numbers"), SettingsUi.Toggle(SettingsUi.Current.LineNumbers, value => SettingsUi.Update(settings => settings.LineNumbers = value))),
                SettingsUi.Row("\uE751", AppText.T("Wrap Long Lines"), SettingsUi.Toggle(SettingsUi.Current.SoftWrap, value => SettingsUi.Update(settings => settings.SoftWrap = value))),
                SettingsUi.Row("\uE8D2", AppText.T("Show Invisible Characters"), SettingsUi.Toggle(SettingsUi.Current.ShowInvisibles, value => SettingsUi.Update(settings => settings.ShowInvisibles = value)))),
            SettingsUi.Group(AppText.T("Typography"),
                SettingsUi.Row("\uE8D2", AppText.T("Font Name:"), font),
                SettingsUi.Row("\uE8E9", AppText.T("Font Size:"), size)),
            SettingsUi.Group(AppText.T("Syntax Palette"),
                SettingsUi.Row("\uE790", AppText.T("Dark Theme:"), darkTheme,
                    AppText.T("Midnight uses this palette. Obsidian, Python Blue and Warm Graphite bring their own."))),
            SettingsUi.Group(AppText.T("Document Saving"),
                SettingsUi.Row("\uE74E", AppText.T("Auto Save When Switching Files"), save),
                SettingsUi.Block(saveCaption),
                SettingsUi.Row("\uE8D2", AppText.T("Format Python Files on Save (Ruff)"), SettingsUi.Toggle(SettingsUi.Current.FormatOnSave, value => SettingsUi.Update(settings => settings.FormatOnSave = value)))));
    }

    /// <summary>
    /// Returns the note shown under the auto-save toggle: automatic saving, or asking before
    /// leaving an edited file.
    /// </summary>
    private static string SaveFootnote(bool autoSave) => autoSave
        ? AppText.T("Files are saved automatically when you switch to another file.")
        : AppText.T("Py Editor asks whether to save before switching away from or closing an edited file.");

    // Tool Windows picks which tabs each sidebar offers; "Restore Defaults"
    // puts the recommended set back.
    public static UIElement ToolWindows()
    {
        // Every checkbox built by Section is recorded here, so Restore Defaults can re-check them
        // all.
        var boxes = new List<(string Id, CheckBox Box)>();
        // Filters choices by side name. Both ToolWindowChoices and the calls below pass the same
        // English text through AppText.T, so the translated strings compare equal in any language.
        UIElement Section(string name)
        {
            var choices = ToolWindowChoices.Where(choice => choice.Side == name).Select(choice =>
            {
                // The project and assistant tools are required: always checked and disabled,
                // whatever HiddenTools contains.
                var required = choice.Id is "project" or "assistant";
                // Any other tool is checked unless its id is listed in HiddenTools.
                var box = new CheckBox { IsChecked = required || !SettingsUi.Current.HiddenTools.Contains(choice.Id), IsEnabled = !required, MinWidth = 0 };
                // The id is removed first and added back only when the box ends up unchecked.
                // Repeated unchecking therefore does not stack entries for the same id, and
                // checking removes it.
                box.Click += (_, _) => SettingsUi.Update(s =>
                {
                    s.HiddenTools.Remove(choice.Id);
                    if (box.IsChecked != true) { s.HiddenTools.Add(choice.Id); }
                });
                // Recorded together with the id, although Restore Defaults uses only the box.
                boxes.Add((choice.Id, box));
                // Required tools carry an "Always shown." note under the row.
                return SettingsUi.Row(choice.Glyph, choice.Name, box, required ? AppText.T("Always shown.") : null);
            }).ToArray();
            return SettingsUi.Group(name, choices);
        }

        // Clears the hidden list, then checks every box to match. Setting IsChecked from code does
        // not raise Click, so no per-box update runs.
        var restore = SettingsUi.Button(AppText.T("Restore Defaults"), (_, _) =>
        {
            SettingsUi.Update(s => s.HiddenTools.Clear());
            foreach (var (_, box) in boxes) { box.IsChecked = true; }
        });

        // The three sections are built in sidebar order; Restore Defaults sits in its own untitled
        // group at the end.
        return SettingsUi.Page(AppText.T("Tool Windows"), AppText.T("Choose which tool buttons appear in every project window."),
            SettingsUi.Block(SettingsUi.Caption(AppText.T("This is a global setting. The open panel, panel sizes, and collapsed state remain specific to each project."))),
            Section(AppText.T("Left Sidebar")), Section(AppText.T("Results Dock")), Section(AppText.T("Right Sidebar")),
            SettingsUi.Group(null, SettingsUi.Row(null, AppText.T("Restore the recommended tool buttons."), restore)));
    }

    /// <summary>
    /// Lets the user pick a provider whose credentials to configure, shows that provider's card,
    /// and adds a toggle for sending the current file as context.
    /// </summary>
    public static UIElement AiProviders()
    {
        var page = new StackPanel { Spacing = 14 };
        // Three columns keep the provider choices on one line when the enum has three values.
        var selector = new RadioButtons { MaxColumns = 3 };
        AutomationProperties.SetAutomationId(selector, "ai.credentials");
        AutomationProperties.SetName(selector, AppText.T("Configure credentials for"));
        // Items are added in enum value order, so an item's index equals its provider's value.
        // This holds only while AssistantProviderId's values run 0, 1, 2… in declaration order.
        foreach (var id in Enum.GetValues<AssistantProviderId>()) { selector.Items.Add(ProviderName(id)); }
        // Preselects the stored provider by casting it to its index, which relies on the ordering
        // above.
        selector.SelectedIndex = (int)SettingsUi.Current.AssistantProvider;
        // Stretched, so each provider card fills the page width.
        var card = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };

        // Changing this selector chooses which provider's credentials are shown.
        // It does not change the Assistant header's active provider, so the
        // card makes that distinction visible and points back to the header.
        selector.SelectionChanged += (_, _) => card.Content = ProviderCard((AssistantProviderId)Math.Max(selector.SelectedIndex, 0));
        // The card first shows the stored provider. On a selection change, Math.Max turns an index
        // of -1 (nothing selected) into 0, the first provider.
        card.Content = ProviderCard(SettingsUi.Current.AssistantProvider);

        // The page sits inside a StackPanel; only its children, not the panel, receive later
        // changes.
        page.Children.Add(SettingsUi.Page(
            AppText.T("AI Providers"),
            AppText.T("Configure provider credentials here. This does not switch the Assistant provider. Choose the active provider in the Assistant header. API keys are stored in Windows Credential Manager and are never written to project files."),
            SettingsUi.Block(SettingsUi.Caption(AppText.F($"Last selected Assistant provider: {ProviderName(SettingsUi.Current.AssistantProvider)}"))),
            SettingsUi.Group(AppText.T("Configure credentials for:"), SettingsUi.Block(selector)),
            card,
            SettingsUi.Group(AppText.T("Context"), SettingsUi.Row("\uE8A5", AppText.T("Include the current file as context"), SettingsUi.Toggle(SettingsUi.Current.AssistantIncludeCurrentFile, value => SettingsUi.Update(s => s.AssistantIncludeCurrentFile = value))))));
        // The returned panel holds the page built above.
        return page;
    }

    // The selected provider's connection details. Ollama needs its server and
    // nothing else; the hosted services ask for a key, kept in Windows
    // Credential Manager and removable at any time.
    private static UIElement ProviderCard(AssistantProviderId id)
    {
        // One status line is shared by key saving, key removal and the connection test, so the
        // latest action's message replaces the previous one.
        var status = SettingsUi.Caption("");
        var group = new List<UIElement>();
        // Ollama gets a server address and a context length; every other provider gets the API key
        // controls.
        if (id == AssistantProviderId.Ollama)
        {
            // Shows the stored server address as plain text, without masking.
            var url = new LiteralTextBox { Text = SettingsUi.Current.OllamaUrl, Width = 260 };
            url.LostFocus += (_, _) =>
            {
                // Only an absolute URI is saved; anything else is ignored and the stored address
                // stays as it was. Trailing slashes are trimmed and exactly one added back, so an
                // address ending in "//" or in no slash is stored ending in a single "/".
                if (Uri.TryCreate(url.Text.Trim(), UriKind.Absolute, out var uri))
                {
                    SettingsUi.Update(s => s.OllamaUrl = uri.ToString().TrimEnd('/') + "/");
                }
            };

            // A label row with no control, saying the models run locally.
            group.Add(SettingsUi.Row("\uE950", AppText.T("Local models served by Ollama on this PC")));
            group.Add(SettingsUi.Row(null, AppText.T("Ollama server"), url));

            // Context length choices in tokens, with 0 meaning Ollama picks its own.
            var context = new ComboBox { MinWidth = 190 };
            // 0 stands for the server default; the other entries double each time, from 8,192 to
            // 65,536 tokens.
            foreach (var value in new[] { 0, 8_192, 16_384, 32_768, 65_536 })
            {
                context.Items.Add(new ComboBoxItem
                {
                    Content = value == 0 ? AppText.T("Use Ollama default") : AppText.F($"{value} tokens"),
                    Tag = value,
                });
            }
            // Selects the item whose Tag equals the stored length; a stored value not in the list
            // falls back to the first item, the default. This runs before SelectionChanged is
            // attached, so the initial selection does not write settings.
            context.SelectedItem = context.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (int)item.Tag == SettingsUi.Current.OllamaContextLength)
                                   ?? context.Items[0];
            // The caption mirrors the stored length: a positive value shows the token count, and 0
            // shows "Default".
            var contextLabel = SettingsUi.Caption(SettingsUi.Current.OllamaContextLength > 0
                ? AppText.F($"Ollama Context: {SettingsUi.Current.OllamaContextLength} tokens")
                : AppText.T("Ollama Context: Default"));
            contextLabel.Name = "OllamaContextCaption";
            // Stores the chosen length and rewrites the caption the same way as at start.
            context.SelectionChanged += (_, _) =>
            {
                // A null or non-ComboBoxItem selection changes nothing.
                if (context.SelectedItem is not ComboBoxItem item) { return; }
                // The Tag holds a boxed int, so the cast unboxes the token count.
                var length = (int)item.Tag;
                SettingsUi.Update(settings => settings.OllamaContextLength = length);
                contextLabel.Text = length > 0
                    ? AppText.F($"Ollama Context: {length} tokens")
                    : AppText.T("Ollama Context: Default");
            };
            // Gives the combo box an accessible name, since the row label alone is not attached to
            // it.
            AutomationProperties.SetName(context, AppText.T("Ollama context length"));
            group.Add(SettingsUi.Row(null, AppText.T("Ollama context length"), context));
            group.Add(SettingsUi.Block(contextLabel));

            // Open Ollama Panel shows the right-sidebar Ollama panel in the active project window
            // and raises it. With no project window open, the click does nothing.
            group.Add(SettingsUi.Block(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                SettingsUi.Button(AppText.T("Open Ollama Panel"), (_, _) =>
                {
                    if (WindowManager.ActiveProject is { } project) { project.ShowRight("ollama"); project.BringToFront(); }
                }, primary: true),
                SettingsUi.Link(AppText.T("Install Ollama"), "https://ollama.com/download/windows"),
            } }));
        }
        else
        {
            // The stored key never leaves the credential store: the field is
            // masked and a configured key shows only as such, with a way out.
            var configured = AppServices.Secrets.ApiKey(id) is not null;
            // Only whether a key exists is read; the key itself is never placed in any control.
            group.Add(SettingsUi.Row("\uE8D7", configured ? AppText.T("API key configured") : AppText.T("API key required")));
            // A masked field that always starts empty; the placeholder tells a configured user
            // that typing replaces the stored key.
            var key = new PasswordBox
            {
                PlaceholderText = configured ? AppText.T("Enter a replacement API key") : AppText.T("API key"),
                Width = 300,
            };
            AutomationProperties.SetName(key, AppText.T("API key"));
            // Created with an empty handler because its real Click handler needs the remove button
            // declared below. It starts disabled until something is typed.
            var save = SettingsUi.Button(configured ? AppText.T("Replace Key") : AppText.T("Save Key"), (_, _) => { }, primary: true);
            save.IsEnabled = false;
            // Enables Save only while the box holds at least one character.
            key.PasswordChanged += (_, _) => save.IsEnabled = key.Password.Length > 0;
            // Removal is visible only while a key is configured.
            var remove = SettingsUi.Button(AppText.T("Remove Key"), (_, _) => { });
            // Matches the configured state read when the card was built.
            remove.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
            // Stores the typed key and then clears the box. Clearing raises PasswordChanged with
            // length 0, which disables Save again. The remove button appears and the label
            // switches to "Replace Key".
            save.Click += (_, _) =>
            {
                // The typed text is passed on exactly as entered, without trimming.
                AppServices.Secrets.SetApiKey(id, key.Password);
                key.Password = "";
                status.Text = AppText.T("API key saved securely in Windows Credential Manager.");
                remove.Visibility = Visibility.Visible;
                save.Content = AppText.T("Replace Key");
            };
            // Passes null as the key and reverts the buttons to their unconfigured state. The
            // heading row built earlier is not rewritten.
            remove.Click += (_, _) =>
            {
                AppServices.Secrets.SetApiKey(id, null);
                status.Text = AppText.T("Stored API key removed.");
                remove.Visibility = Visibility.Collapsed;
                save.Content = AppText.T("Save Key");
            };
            // The key field above a row of Save, Remove and a link to the provider's key page.
            group.Add(SettingsUi.Block(new StackPanel { Spacing = 8, Children =
            {
                key,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    save,
                    remove,
                    // Keys are created in the provider's own console.
                    SettingsUi.Link(AppText.T("Create API Key"), AssistantProviders.KeysUrl(id)),
                } },
            } }));
        }

        // Created with an empty handler; the async handler below needs the button in order to
        // disable and re-enable it.
        var test = SettingsUi.Button(AppText.T("Test Connection"), (_, _) => { });
        // The button is disabled while a check runs. The finally block re-enables it after success
        // and after any caught failure.
        test.Click += async (_, _) =>
        {
            test.IsEnabled = false;
            status.Text = AppText.T("Checking connection…");
            try
            {
                // The provider reads the key through a function rather than a copied value, so a
                // key saved just before the test is the one used.
                var provider = AssistantProviders.Create(id, SettingsUi.Current, () => AppServices.Secrets.ApiKey(id));
                // The number of models returned becomes the success message.
                var models = await provider.AvailableModelsAsync();
                // A zero count still reports a connection; any other count is shown as "N models
                // available".
                status.Text = models.Count == 0
                    ? AppText.T("Connected, but no supported models are available.")
                    : AppText.F($"Connected · {models.Count} models available.");
            }
            catch (Exception exception) when (exception is AssistantProviderException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                // Provider, HTTP, timeout or cancellation, and JSON errors show their message in
                // the status line. Exceptions of other types are not caught here.
                status.Text = exception.Message;
            }
            finally { test.IsEnabled = true; }
        };

        // The test button and the shared status line sit below the provider-specific controls.
        group.Add(SettingsUi.Block(new StackPanel { Spacing = 6, Children = { test, status } }));

        // A privacy note per provider. Any provider other than Ollama and Gemini falls through to
        // the last arm.
        group.Add(SettingsUi.Block(SettingsUi.Caption(id switch
        {
            AssistantProviderId.Ollama => AppText.T("Requests go to Ollama at 127.0.0.1. Only enabled context is included. Ollama decides where the selected model runs."),
            AssistantProviderId.Gemini => AppText.T("Requests and enabled context are sent directly to Google Gemini. Your API key is stored in Windows Credential Manager."),
            _ => AppText.T("Requests and enabled context are sent directly to Anthropic. Your API key is stored in Windows Credential Manager."),
        })));

        // The group is titled with the provider's display name.
        return SettingsUi.Group(ProviderName(id), group.ToArray());
    }

    /// <summary>
    /// Display names for the selector and captions. Every id other than Ollama and Gemini maps to
    /// the last arm.
    /// </summary>
    private static string ProviderName(AssistantProviderId id) => id switch
    {
        AssistantProviderId.Ollama => "Ollama",
        AssistantProviderId.Gemini => "Gemini",
        _ => "Anthropic",
    };

    // The bundled runtime and the shared default environment. Each project
    // chooses its own interpreter; here is the runtime that inherits nothing.
    public static UIElement PythonRuntime()
    {
        // May be null when no bundled runtime is found. The page then shows a missing-runtime
        // message and skips probing.
        var bundled = AppServices.Interpreters.BundledPython();
        // Both captions show "…" until FillVersion finishes; they keep it if the probe never runs.
        var version = SettingsUi.Caption("…");
        var packages = SettingsUi.Caption("…");
        // The shared environment directory; it exists only once it has been created.
        var defaultEnv = AppServices.Paths.DefaultEnvironmentDirectory;
        var envStatus = SettingsUi.Caption("");
        // Treats the environment as ready when a Python executable is found inside the directory,
        // and shows its path in that case.
        void RefreshEnv() => envStatus.Text = PythonInterpreterResolver.VirtualEnvironmentPython(defaultEnv) is null
            ? AppText.T("Not created yet. Projects without their own .venv run with the bundled runtime; installing a package for them creates this environment, which keeps seeing the bundled packages.")
            : AppText.F($"Ready at {defaultEnv}");
        // Sets the status once at build time; it is refreshed again only after a successful
        // creation.
        RefreshEnv();

        // Creating it is a deliberate act: it costs a copy of CPython.
        var create = SettingsUi.Button(AppText.T("Create Default Environment"), (_, _) => { });
        // Quietly does nothing when no base interpreter is available. The button is disabled
        // during creation and re-enabled whatever the result.
        create.Click += async (_, _) =>
        {
            if (AppServices.Interpreters.BaseInterpreter() is not { } baseInterpreter) { return; }
            create.IsEnabled = false;
            envStatus.Text = AppText.T("Creating…");
            // systemSitePackages lets the new environment see the base interpreter's packages,
            // which the status text promises. pip is installed into it.
            var result = await VirtualEnvironmentManager.CreateAsync(baseInterpreter, defaultEnv, systemSitePackages: true, pip: true);
            create.IsEnabled = true;
            // On success the ready message is shown; on failure the process output replaces it.
            if (result.Succeeded) { RefreshEnv(); }
            else { envStatus.Text = result.CombinedOutput.Trim(); }
        };
        // Fills both captions. It first probes the interpreter's version and implementation, then
        // runs a short script that prints the installed versions of a fixed package list as JSON.
        async Task FillVersion()
        {
            // Task.Run starts the probe from the thread pool; the result is awaited before the
            // caption is written.
            var info = await Task.Run(() => EnvironmentProbe.ProbeAsync(bundled));
            version.Text = info is null
                ? AppText.T("The bundled runtime did not start.")
                : AppText.F($"Python {info.Version} · {info.Implementation} · {bundled}");
            // Runs with the base launch environment and a 30-second limit. The script skips any
            // package whose metadata lookup fails, so missing packages simply do not appear.
            var probe = await ProcessRunner.RunAsync(
                new ProcessCommand(bundled, ["-c",
                    "import importlib.metadata as m, json\n" +
                    "names=['numpy','pandas','matplotlib','pillow','requests','beautifulsoup4']\n" +
                    "out={}\nfor n in names:\n    try: out[n]=m.version(n)\n    except Exception: pass\nprint(json.dumps(out))"])
                {
                    Environment = PythonLaunch.BaseEnvironment(),
                },
                timeout: TimeSpan.FromSeconds(30));
            try
            {
                // Empty or "null" output deserializes to no dictionary and becomes an empty one.
                // An object holding two packages is shown as "name1 ver1 · name2 ver2".
                var versions = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(probe.StandardOutput.Trim()) ?? [];
                // With no packages found, a fixed message is shown instead of an empty line.
                packages.Text = versions.Count == 0 ? AppText.T("No bundled packages.") : string.Join(" · ", versions.Select(pair => pair.Key + " " + pair.Value));
            }
            catch (System.Text.Json.JsonException) { packages.Text = probe.CombinedOutput.Trim(); }
        }

        // The probe starts only when a bundled runtime exists, and it is not awaited: the page is
        // returned at once.
        if (bundled is not null)
        {
            _ = FillVersion();
        }

        // Presence flags come from the toolchain: Ruff by its executable, Pyright by language
        // server availability, the rest by whether their Python module is present.
        var toolchain = AppServices.Toolchain;
        var tools = new (string Name, bool Present)[]
        {
            ("Ruff", toolchain.Ruff is not null), ("Pyright", toolchain.LanguageServerAvailable),
            ("pytest", toolchain.HasPythonModule("pytest")), ("coverage", toolchain.HasPythonModule("coverage")),
            ("mypy", toolchain.HasPythonModule("mypy")), ("Black", toolchain.HasPythonModule("black")),
            ("debugpy", toolchain.HasPythonModule("debugpy")),
        };

        // Tools found are marked "Bundled" and the others "Not installed", each with a present or
        // missing glyph.
        return SettingsUi.Page(AppText.T("Python Runtime"),
            AppText.T("Py Editor for Windows runs Python directly, so it needs no Helper: projects, packages, the terminal and Git use ordinary processes on this PC."),
            SettingsUi.Group(AppText.T("Bundled Python"),
                SettingsUi.Row("\uE943", bundled is null ? AppText.T("The bundled runtime is missing. Reinstall Py Editor or choose an interpreter in Project Settings.") : AppText.T("Bundled CPython")),
                SettingsUi.Block(version),
                SettingsUi.Row("\uE7B8", AppText.T("Bundled packages")),
                SettingsUi.Block(packages)),
            SettingsUi.Group(AppText.T("Default Environment"),
                SettingsUi.Block(envStatus),
                SettingsUi.Row(null, AppText.T("Shared by projects that do not have their own .venv."), create)),
            SettingsUi.Group(AppText.T("Offline IDE Tools"),
                tools.Select(tool => SettingsUi.Row(tool.Present ? "\uE73E" : "\uE711", tool.Name, null, tool.Present ? AppText.T("Bundled") : AppText.T("Not installed"))).ToArray()),
            SettingsUi.Block(SettingsUi.Caption(AppText.T("Each project chooses the bundled Python, its own .venv, or a custom python.exe in Project Settings."))));
    }

    /// <summary>
    /// Manages GitHub CLI accounts and the global Git commit identity; both sections load
    /// asynchronously after the page is returned.
    /// </summary>
    public static UIElement SourceAccounts()
    {
        // The container is emptied and rebuilt by Reload on every refresh.
        var accounts = new StackPanel { Spacing = 0 };
        var status = SettingsUi.Caption("");
        var gitName = new TextBox { Header = AppText.T("Name"), Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        var gitEmail = new LiteralTextBox { Header = AppText.T("Email"), Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        var identityStatus = SettingsUi.Caption(AppText.T("Used for new commits created with Git on this PC."));
        // Does nothing if Git cannot be found. Name and email are written as typed; trimming is
        // used only when the button's enabled state is decided.
        var saveIdentity = SettingsUi.Button(AppText.T("Save Identity"), async (_, _) =>
        {
            if (GitClient.FindGit() is not { } git) { return; }
            var result = await GitIdentity.WriteAsync(git, gitName.Text, gitEmail.Text);
            identityStatus.Text = result.Succeeded ? AppText.T("Saved. New commits use this identity.") : result.CombinedOutput.Trim();
        }, primary: true);
        // Save is enabled only when the trimmed name is not empty, the email contains '@' and Git
        // is found. An email of "user" keeps Save disabled.
        void UpdateActions() => saveIdentity.IsEnabled = gitName.Text.Trim().Length > 0 && gitEmail.Text.Contains('@') && GitClient.FindGit() is not null;
        // Every edit re-evaluates the Save rule, and so does a reload that rewrites the fields.
        gitName.TextChanged += (_, _) => UpdateActions();
        gitEmail.TextChanged += (_, _) => UpdateActions();

        // Loads the current identity into the fields. Without Git the fields stay empty and the
        // status explains what to install.
        async Task ReloadIdentity()
        {
            if (GitClient.FindGit() is not { } git) { identityStatus.Text = AppText.T("Install Git for Windows to set the commit identity."); UpdateActions(); return; }
            var (name, email) = await GitIdentity.ReadAsync(git);
            // Writing Text raises TextChanged, which re-runs UpdateActions; the explicit call
            // afterwards covers text that did not change.
            gitName.Text = name; gitEmail.Text = email;
            UpdateActions();
        }

        // Rebuilds the whole account list and clears the status line. Every action that changes
        // accounts calls it again afterwards.
        async Task Reload()
        {
            accounts.Children.Clear();
            status.Text = "";
            // Without the CLI, only an install hint, a link and a Refresh button are shown, and
            // the function returns early.
            var gh = GitHubCli.Find();
            if (gh is null)
            {
                accounts.Children.Add(SettingsUi.Row("\uE7BA", AppText.T("GitHub CLI is required"), null,
                    AppText.T("Install GitHub CLI, then return here and click Refresh.")));
                accounts.Children.Add(SettingsUi.Block(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    SettingsUi.Link(AppText.T("GitHub CLI Website"), "https://cli.github.com/"),
                    SettingsUi.Button(AppText.T("Refresh"), async (_, _) => await Reload()),
                } }));
                return;
            }

            // A temporary caption, removed as soon as the account list arrives.
            accounts.Children.Add(SettingsUi.Block(SettingsUi.Caption(AppText.T("Checking GitHub accounts…"))));
            // The list comes from GitHub CLI and is awaited before any account row is built.
            var signedIn = await GitHubCli.AccountsAsync(gh);
            accounts.Children.Clear();
            // An empty list shows a hint row, but the sign-in controls are still added below.
            if (signedIn.Count == 0)
            {
                accounts.Children.Add(SettingsUi.Row("\uE77B", AppText.T("No GitHub account is connected"), null,
                    AppText.T("Sign in opens GitHub in your browser. GitHub CLI completes the sign-in and stores the credential.")));
            }

            // Each account row carries its own buttons, capturing that account.
            foreach (var account in signedIn)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // "Use" appears only on inactive accounts; switching reloads the list so the
                // active marker moves.
                if (!account.Active)
                {
                    actions.Children.Add(SettingsUi.Button(AppText.T("Use"), async (_, _) =>
                    {
                        await GitHubCli.SwitchAsync(gh, account);
                        await Reload();
                    }));
                }

                // Signing out asks for confirmation first; cancelling leaves everything unchanged.
                actions.Children.Add(SettingsUi.Button(AppText.T("Sign Out"), async (sender, _) =>
                {
                    // The dialog needs the XamlRoot of the clicked button to open in the right
                    // window.
                    if (!await Dialogs.ConfirmAsync(((FrameworkElement)sender).XamlRoot, AppText.T("Sign Out of GitHub?"),
                        AppText.F($"This removes @{account.Login} from GitHub CLI on this PC. It does not delete the GitHub account."),
                        AppText.T("Sign Out"), destructive: true)) { return; }
                    var result = await GitHubCli.SignOutAsync(gh, account);
                    // A failed sign-out keeps GitHub CLI's message, and the list is still
                    // refreshed; the message is set after the reload, which clears the status.
                    await Reload();
                    if (!result.Succeeded) { status.Text = result.CombinedOutput.Trim(); }
                }));

                // The row title appends an active marker. A verified account shows its protocol in
                // upper case, with "https" used when none is reported.
                accounts.Children.Add(SettingsUi.Row("\uE77B",
                    $"@{account.Login}" + (account.Active ? AppText.T("  ·  Active") : ""),
                    actions, account.Verified ? AppText.F($"Connected · {(account.Protocol ?? "https").ToUpperInvariant()}") : AppText.T("Authentication could not be verified")));
            }

            // Created with an empty handler; the async handler below needs the button to disable
            // it during sign-in.
            var signIn = SettingsUi.Button(AppText.T("Sign in with GitHub"), (_, _) => { }, primary: true);
            signIn.Click += async (_, _) =>
            {
                // Disabled until the sign-in process exits, so a second sign-in cannot start
                // meanwhile.
                signIn.IsEnabled = false;
                // Receives the one-time code from the sign-in process. Its body is queued onto the
                // window dispatcher, because the clipboard, status caption and launcher must be
                // used from the UI thread.
                Action<string> requestOneTimeCode = code =>
                {
                    WindowManager.Dispatcher.TryEnqueue(() =>
                    {
                        // The code is copied to the clipboard and also shown in the status line,
                        // then the device login page opens in the browser.
                        ProjectWindow.CopyText(code);
                        status.Text = AppText.F($"Paste the one-time code {code} (copied to your clipboard) into GitHub, then complete sign-in.");
                        _ = Launcher.LaunchUriAsync(new Uri("https://github.com/login/device"));
                    });
                };
                // Starts the CLI's interactive sign-in and hands it the code callback.
                InteractiveProcess process = GitHubCli.StartSignIn(gh, requestOneTimeCode);
                // Waits for the process to exit and releases it before the button is re-enabled.
                var exit = await process.Completion;
                await process.DisposeAsync();
                // Re-enabled before the reload, which builds a new sign-in button anyway.
                signIn.IsEnabled = true;
                // A failure message is added only if the status is still empty, so the
                // one-time-code instructions are not overwritten. It is set after the reload,
                // which clears the status.
                var failed = exit != 0 && status.Text.Length == 0;
                // The reload clears the status line, which is why the failure flag was computed
                // before it.
                await Reload();
                if (failed)
                {
                    status.Text = AppText.T("GitHub sign-in did not complete.");
                }
            };
            // Sign in and Refresh sit together at the end of the rebuilt list.
            accounts.Children.Add(SettingsUi.Block(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                signIn,
                SettingsUi.Button(AppText.T("Refresh"), async (_, _) => await Reload()),
            } }));
        }

        // The shared status caption sits below the account list, so messages survive the list's
        // rebuild until Reload clears them.
        var page = SettingsUi.Page(AppText.T("Source Accounts"), null,
            SettingsUi.Group(AppText.T("GitHub Accounts"), accounts, SettingsUi.Block(status)),
            SettingsUi.Group(AppText.T("Git Commit Identity"), SettingsUi.Block(new StackPanel { Spacing = 10, Children =
            {
                gitName,
                gitEmail,
                saveIdentity,
                identityStatus,
            } })));
        // Both loads start without being awaited; the page is returned and filled in as each
        // finishes.
        _ = Reload();
        _ = ReloadIdentity();
        return page;
    }

    /// <summary>
    /// Groups feedback, data sharing, support links, the logs folder and the version line; the Data
    /// Sharing group comes from DataSharing.
    /// </summary>
    public static UIElement Support() => SettingsUi.Page(
        AppText.T("Feedback & Support"),
        null,
        SettingsUi.Group(AppText.T("Product Feedback"),
            SettingsUi.Row("\uED15", AppText.T("Tell us what would make Py Editor better"),
                SettingsUi.Button(AppText.T("Open Feedback…"), (_, _) => FeedbackWindow.Open()),
                AppText.T("Send product feedback directly to the development team."))),
        DataSharing(),
        SettingsUi.Group(AppText.T("Support Resources"),
            SettingsUi.Row("\uE774", AppText.T("Open Support Website"), SettingsUi.Link(AppText.T("Open"), SupportUrl), AppText.T("For account or download help, use the support website.")),
            SettingsUi.Row("\uE8A5", AppText.T("Application logs"), SettingsUi.Button(AppText.T("Show Logs"), (_, _) => ProjectWindow.RevealInExplorer(AppServices.Paths.LogsDirectory))),
            SettingsUi.Row("\uE946", AppText.F($"Py Editor {AppServices.Version} for Windows"))));

    // Usage data sharing, with a status line and a retry when turning it off fails.
    private static UIElement DataSharing()
    {
        // Without telemetry support, only an explanatory row is shown and no toggle is created.
        if (!Telemetry.IsAvailable)
        {
            return SettingsUi.Group(AppText.T("Data Sharing"),
                SettingsUi.Row("\uE72E", AppText.T("Usage data is unavailable on this installation. Py Editor for Windows does not collect diagnostics or crash reports.")));
        }

        // Status and retry start hidden and are shown by ShowDataSharingStatus or DisableAsync.
        var status = SettingsUi.Caption("");
        status.Visibility = Visibility.Collapsed;
        var retry = SettingsUi.Button(AppText.T("Try Again"), (_, _) => { });
        retry.Visibility = Visibility.Collapsed;
        // Set while the toggle is moved from code, so the toggle's callback can ignore changes it
        // did not get from the user.
        var updating = false;
        // Declared before assignment so the callback and the local functions can refer to the
        // toggle.
        ToggleSwitch share = null!;

        // Starts from the current sharing state. Turning it on runs at once; turning it off starts
        // the asynchronous disable.
        share = SettingsUi.Toggle(Telemetry.SharesUsageData, enabled =>
        {
            // Skips the changes made by ApplyShareState so they do not trigger another enable or
            // disable.
            if (updating) { return; }
            // Enabling is synchronous. On failure a message is shown, and in either case the
            // toggle is reset to the real sharing state.
            if (enabled)
            {
                try
                {
                    Telemetry.EnableUsageDataSharing();
                    ShowDataSharingStatus(null);
                }
                catch (PulseLite.PulseException)
                {
                    ShowDataSharingStatus(AppText.T("We couldn't enable usage data sharing. Please try again."));
                }

                // After a failed enable this moves the toggle back off, because SharesUsageData
                // still reports false.
                ApplyShareState(Telemetry.SharesUsageData);
            }
            else
            {
                // Not awaited; DisableAsync keeps the toggle disabled until it finishes.
                _ = DisableAsync();
            }
        });
        // Retry runs the same disable again and hides itself while that runs.
        retry.Click += (_, _) => _ = DisableAsync();

        // Disables the toggle, shows a progress message and calls the disable with a 25-second
        // limit. Any exception, including the timeout, shows the failure message and the retry
        // button.
        async Task DisableAsync()
        {
            share.IsEnabled = false;
            status.Visibility = Visibility.Visible;
            retry.Visibility = Visibility.Collapsed;
            status.Foreground = ThemeService.Brush("PyMutedTextBrush");
            status.Text = AppText.T("Turning off usage data sharing…");

            try
            {
                // Cancelled after 25 seconds; the resulting exception is caught below like any
                // other failure.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                await Telemetry.DisableUsageDataSharingAsync(cancellation.Token);
                // Waits a further 2.8 seconds after a successful call before showing the
                // confirmation.
                await Task.Delay(TimeSpan.FromSeconds(2.8));
                ShowDataSharingStatus(AppText.T("Usage data sharing is off. Your choice is synced across your devices and will carry over after reinstalling."));
            }
            catch (Exception)
            {
                ShowDataSharingStatus(AppText.T("We couldn't turn off usage data sharing. We'll try again automatically the next time Py Editor opens."), failed: true);
            }

            // Runs after success and failure alike, so the toggle reflects the actual state rather
            // than the user's tap.
            ApplyShareState(Telemetry.SharesUsageData);
            share.IsEnabled = true;
        }

        // Moves the toggle without running the enable or disable logic.
        void ApplyShareState(bool value)
        {
            updating = true;
            share.IsOn = value;
            updating = false;
        }

        // A null message hides the status line; a failure switches to the error brush and shows
        // Try Again.
        void ShowDataSharingStatus(string? message, bool failed = false)
        {
            status.Text = message ?? "";
            status.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
            status.Foreground = ThemeService.Brush(failed ? "PyErrorBrush" : "PyMutedTextBrush");
            retry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        }

        // The status and retry button sit in a block below the toggle row.
        return SettingsUi.Group(AppText.T("Data Sharing"),
            SettingsUi.Row("\uE72E", AppText.T("Share Usage Data"), share,
                AppText.T("App launches and session lengths with random identifiers. Never project names, file paths, or code.")),
            SettingsUi.Block(new StackPanel { Spacing = 8, Children = { status, retry } }));
    }

    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
