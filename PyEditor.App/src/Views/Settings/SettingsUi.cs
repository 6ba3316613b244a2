/*
 * Builds settings pages in code, out of three nested layers: Page stacks a heading and an optional
 * subtitle above sections; Group puts an optional heading above a bordered card of rows; Row lays
 * out a glyph, a title with a description, and a control in three columns. Picker, Toggle and
 * Button create those controls and wire each one's event to a caller's callback. Callbacks can
 * read Current and pass a change to Update, and both forward to AppServices.Settings.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Settings;
using PyEditor.Desktop;

namespace PyEditor.App.Views.Settings;

/// <summary>
/// The settings pages' kit: a page of titled groups, each a card of rows with a glyph, a title,
/// an optional description and the control that changes the setting. Changes are saved at once.
/// </summary>
internal static class SettingsUi
{
    /// <summary>
    /// Forwards to AppServices.Settings on every access, so no copy of the settings is kept here.
    /// </summary>
    public static AppSettings Current => AppServices.Settings.Current;

    public static void Update(Action<AppSettings> change) => AppServices.Settings.Update(change);

    /// <summary>Each item carries its value in Tag, which automation selects by.</summary>
    public static ComboBox Picker<T>(IEnumerable<(string Label, T Value)> choices, T current, Action<T> changed, double minWidth = 0)
    {
        // With the default minWidth of 0 the picker sizes itself to its content.
        var picker = new ComboBox { MinWidth = minWidth };
        foreach (var (label, value) in choices)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            picker.Items.Add(item);
            // The current item is selected before SelectionChanged is attached below, so building
            // the picker never calls changed. If no choice equals current, nothing is selected,
            // and if several do, the last one wins.
            if (EqualityComparer<T>.Default.Equals(value, current)) picker.SelectedItem = item;
        }
        picker.SelectionChanged += (_, _) =>
        {
            // changed runs only when the selected item's Tag is a T, so a cleared selection
            // (SelectedItem null) is ignored.
            if (picker.SelectedItem is ComboBoxItem { Tag: T value }) changed(value);
        };
        return picker;
    }

    public static ToggleSwitch Toggle(bool isOn, Action<bool> toggled)
    {
        // IsOn is set before Toggled is attached, so the initial state does not call toggled, and
        // a MinWidth of 0 lets the switch fit the row's auto-sized control column.
        var toggle = new ToggleSwitch { IsOn = isOn, MinWidth = 0 };
        toggle.Toggled += (_, _) => toggled(toggle.IsOn);
        return toggle;
    }

    public static Button Button(string text, RoutedEventHandler click, bool primary = false)
    {
        var button = new Button { Content = text };
        // The accent style is looked up by key and cast to Style when the button is built.
        if (primary) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        button.Click += click;
        return button;
    }

    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Foreground = ThemeService.Brush("PyMutedTextBrush"),
    };

    /// <summary>Free content inside a group, indented like a row.</summary>
    public static UIElement Block(UIElement content) => new Border { Padding = new Thickness(16, 8, 16, 8), Child = content };

    /// <summary>
    /// url must be an absolute URI, because new Uri(string) throws on a relative or malformed one.
    /// </summary>
    public static HyperlinkButton Link(string text, string url) => new() { Content = text, NavigateUri = new Uri(url) };

    /// <summary>A null glyph leaves no icon space; an empty one keeps the row aligned with iconed rows.</summary>
    public static UIElement Row(string? glyph, string title, UIElement? control = null, string? description = null)
    {
        // Columns are glyph (auto), text (star, taking the remaining width) and control (auto), so
        // a long title wraps rather than pushing the control off the row.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 10, 16, 10), MinHeight = 48 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon sets no column and so lands in column 0, and an empty glyph still takes its
        // 20-pixel width.
        if (glyph is not null)
            grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, Width = 20, VerticalAlignment = VerticalAlignment.Center });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (description is not null) text.Children.Add(Caption(description));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // With no control the third column stays empty and its auto width collapses to zero.
        if (control is FrameworkElement element)
        {
            // This overrides any vertical alignment the caller set, so the control lines up with
            // the title.
            element.VerticalAlignment = VerticalAlignment.Center;
            // The row's title names the control for screen readers unless it has a name already.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(element))) AutomationProperties.SetName(element, title);
            Grid.SetColumn(element, 2);
            grid.Children.Add(element);
        }
        return grid;
    }

    public static UIElement Group(string? title, params UIElement[] rows)
    {
        var group = new StackPanel { Spacing = 6 };
        // A null title gives a bare card, with no heading and no heading level.
        if (title is not null)
        {
            var heading = new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(2, 0, 0, 0) };
            // Level 2 sits under the level-1 heading that Page gives the page title.
            AutomationProperties.SetHeadingLevel(heading, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
            group.Children.Add(heading);
        }
        var card = new StackPanel();
        // Rows keep the order they were passed in, stacked directly with no spacing between them.
        foreach (var row in rows) card.Children.Add(row);
        group.Children.Add(new Border
        {
            Background = ThemeService.Brush("PyPanelBrush"),
            BorderBrush = ThemeService.Brush("PyBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = card,
        });
        return group;
    }

    public static UIElement Page(string title, string? subtitle, params UIElement[] sections)
    {
        // The page stretches to its container but is capped at 860 pixels wide.
        var page = new StackPanel { Spacing = 20, Padding = new Thickness(0, 12, 0, 12), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Stretch };
        var heading = new TextBlock { Text = title, FontSize = 26, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        AutomationProperties.SetHeadingLevel(heading, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        var top = new StackPanel { Spacing = 4 };
        top.Children.Add(heading);
        if (subtitle is not null) top.Children.Add(Caption(subtitle));
        page.Children.Add(top);
        foreach (var section in sections) page.Children.Add(section);
        return page;
    }
}
