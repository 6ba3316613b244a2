/*
 * Shows a centred prompt with two action buttons while no file is open. Clicking a button raises
 * CreateFileRequested or SelectFolderRequested with no arguments, and the code that hosts the view
 * decides what happens. All texts go through AppText.T once, when the view is constructed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Localization;

namespace PyEditor.App.Views;

/// <summary>
/// What the editor area shows while no file is open: where to start. The window routes the two
/// actions to its New File and Open Folder commands.
/// </summary>
public sealed class WelcomeView : UserControl
{
    /// <summary>
    /// Invoked with ?., so a click with no subscriber does nothing.
    /// </summary>
    public event Action? CreateFileRequested;
    public event Action? SelectFolderRequested;

    public WelcomeView()
    {
        var panel = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420 };
        panel.Children.Add(new FontIcon { Glyph = "\uE943", FontSize = 40, Foreground = ThemeService.Brush("PyGoldBrush") });
        panel.Children.Add(new TextBlock { Text = AppText.T("No file is open"), FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = AppText.T("Open a file from the Project panel, create a new one, or open another folder."),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = ThemeService.Brush("PyMutedTextBrush"),
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // The lambdas read the events at click time, so handlers subscribed after construction are
        // still reached.
        actions.Children.Add(Ui.TextButton(AppText.T("New File"), (_, _) => CreateFileRequested?.Invoke(), "\uE710", primary: true));
        actions.Children.Add(Ui.TextButton(AppText.T("Open Folder…"), (_, _) => SelectFolderRequested?.Invoke(), "\uE8DA"));
        panel.Children.Add(actions);
        panel.Children.Add(new TextBlock
        {
            Text = AppText.T("Ctrl+N new file · Ctrl+P quick open · Ctrl+Shift+P commands"),
            FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = ThemeService.Brush("PyMutedTextBrush"),
        });
        // The whole tree is built once here, and nothing in the view rebuilds it later.
        Content = panel;
    }
}
