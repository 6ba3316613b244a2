using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Services;

namespace PyEditor.App.Controls;

/// <summary>
/// The building blocks panels and dialogs make their code-built UI from, so every panel shares
/// one look: headers, icon and text buttons, captions, columns and the code output well.
/// </summary>
public static class Ui
{
    public static GridLength Auto => GridLength.Auto;
    public static GridLength Star => new(1, GridUnitType.Star);
    public static Brush Muted => ThemeService.Brush("PyMutedTextBrush");

    public static TextBlock Caption(string text = "", bool wrap = false) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Muted,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A small upper-case label above a list or group.</summary>
    public static UIElement Section(string title) => new TextBlock
    {
        Text = title.ToUpperInvariant(),
        Style = (Style)Application.Current.Resources["PySectionLabel"],
        Margin = new Thickness(10, 6, 0, 2),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A read-only, monospace, left-to-right text well for program output and diffs.</summary>
    public static TextBox CodeOutput()
    {
        var box = new TextBox
        {
        IsReadOnly = true,
        AcceptsReturn = true,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextWrapping = TextWrapping.NoWrap,
        FlowDirection = FlowDirection.LeftToRight,
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        FontSize = 12,
        BorderThickness = new Thickness(0),
        Background = ThemeService.Brush("PyPanelBrush"),
        VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        return box;
    }

    public static Grid Columns(params (UIElement Element, GridLength Width)[] columns)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        foreach (var (element, width) in columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            Grid.SetColumn((FrameworkElement)element, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(element);
        }
        return grid;
    }

    public static UIElement Divider() => new Border { Height = 1, Background = ThemeService.Brush("PyBorderBrush") };

    /// <summary>The Segoe Fluent glyph for a file, by its extension.</summary>
    public static string FileGlyph(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".py" or ".pyw" or ".pyi" => "\uE943",
        ".ipynb" => "\uE9D2",
        ".md" or ".txt" or ".rst" => "\uE8A5",
        ".json" or ".toml" or ".cfg" or ".ini" or ".yaml" or ".yml" => "\uE713",
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".ico" or ".svg" or ".webp" => "\uEB9F",
        ".csv" or ".tsv" => "\uE80A",
        ".html" or ".htm" or ".css" or ".js" => "\uE774",
        _ => "\uE7C3",
    };

    /// <summary>A side panel's title bar with its icon buttons at the trailing edge.</summary>
    public static UIElement Header(string title, params UIElement[] actions)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var action in actions) buttons.Children.Add(action);
        var heading = new TextBlock
        {
            Text = title,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetHeadingLevel(heading, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        var grid = Columns((heading, Star), (buttons, Auto));
        grid.Padding = new Thickness(12, 6, 6, 6);
        return grid;
    }

    /// <summary>An icon-only button; the label is its tooltip and its accessible name.</summary>
    public static Button IconButton(string glyph, string label, RoutedEventHandler click, double size = 16)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = size },
            Style = (Style)Application.Current.Resources["PyToolbarButton"],
            Padding = new Thickness(6),
        };
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        button.Click += click;
        return button;
    }

    /// <summary>A labelled button, with an optional leading icon; a primary one uses the accent style.</summary>
    public static Button TextButton(string text, RoutedEventHandler click, string? icon = null, bool primary = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon is not null) content.Children.Add(new FontIcon { Glyph = icon, FontSize = 14 });
        content.Children.Add(new TextBlock { Text = text });
        var button = new Button { Content = content };
        if (primary) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        AutomationProperties.SetName(button, text);
        button.Click += click;
        return button;
    }

    /// <summary>A panel: header on top, body filling the rest, optional footer below.</summary>
    public static UIElement Panel(UIElement header, UIElement body, UIElement? footer = null)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = Star });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(header);
        Grid.SetRow((FrameworkElement)body, 1);
        grid.Children.Add(body);
        if (footer is not null)
        {
            Grid.SetRow((FrameworkElement)footer, 2);
            grid.Children.Add(footer);
        }
        return grid;
    }

    /// <summary>The texts a user can see under an element: collapsed subtrees are skipped.</summary>
    public static IReadOnlyList<string> VisibleTexts(DependencyObject root)
    {
        var texts = new List<string>();
        void Walk(DependencyObject node)
        {
            if (node is UIElement { Visibility: Visibility.Collapsed }) return;
            if (node is TextBlock { Text.Length: > 0 } text) texts.Add(text.Text);
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                Walk(VisualTreeHelper.GetChild(node, i));
        }
        Walk(root);
        return texts;
    }

    /// <summary>Places an element in a grid cell inline, inside an object initializer.</summary>
    public static T With<T>(this T element, int row = 0, int column = 0) where T : FrameworkElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }
}
