using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.Core.Localization;
using PyEditor.Core.Text;
using Windows.Storage.Pickers;

namespace PyEditor.App.Services;

/// <summary>
/// Every ContentDialog and file picker of the app. WinUI allows one open ContentDialog per
/// XamlRoot, so dialogs for the same root wait for each other instead of throwing.
/// </summary>
public static class Dialogs
{
    private static readonly ConditionalWeakTable<XamlRoot, SemaphoreSlim> Queues = new();

    /// <summary>
    /// Shows a dialog over the given root, or over the active window when a panel that is not
    /// loaded passes none.
    /// </summary>
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog, XamlRoot? root)
    {
        root ??= (WindowManager.ActiveProject as Window ?? WindowManager.Launcher)?.Content?.XamlRoot
            ?? throw new InvalidOperationException("No window is open to show the dialog on.");
        dialog.XamlRoot = root;
        dialog.Style ??= (Style)Application.Current.Resources["DefaultContentDialogStyle"];
        if (root.Content is FrameworkElement content)
        {
            dialog.RequestedTheme = content.ActualTheme;
            dialog.FlowDirection = content.FlowDirection;
        }
        var queue = Queues.GetValue(root, static _ => new SemaphoreSlim(1, 1));
        await queue.WaitAsync();
        try
        {
            return await dialog.ShowAsync();
        }
        finally
        {
            queue.Release();
        }
    }

    public static Task ShowMessageAsync(XamlRoot? root, string title, string message)
        => ShowAsync(new ContentDialog
        {
            Title = title,
            Content = Body(message),
            CloseButtonText = AppText.T("OK"),
            DefaultButton = ContentDialogButton.Close,
        }, root);

    /// <summary>
    /// True when the user picks the primary action. A destructive action is not the default
    /// button, so Enter does not trigger it.
    /// </summary>
    public static async Task<bool> ConfirmAsync(XamlRoot? root, string title, string message, string primaryText, bool destructive = false)
        => await ShowAsync(new ContentDialog
        {
            Title = title,
            Content = Body(message),
            PrimaryButtonText = primaryText,
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
        }, root) == ContentDialogResult.Primary;

    /// <summary>True to save, false to discard, null to cancel.</summary>
    public static async Task<bool?> AskSaveAsync(XamlRoot? root, string fileName)
        => await ShowAsync(new ContentDialog
        {
            Title = AppText.F($"Save changes to {fileName}?"),
            Content = Body(AppText.T("Your changes will be lost if you don't save them.")),
            PrimaryButtonText = AppText.T("Save"),
            SecondaryButtonText = AppText.T("Don't Save"),
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        }, root) switch
        {
            ContentDialogResult.Primary => true,
            ContentDialogResult.Secondary => false,
            _ => null,
        };

    /// <summary>
    /// The file changed on disk while it has edits here. When saving, the choice is to overwrite
    /// the disk or reload it; otherwise to keep the editor's version (the workspace records it as
    /// overwriting the disk version at the next save) or reload.
    /// </summary>
    public static async Task<ExternalChangeChoice> AskExternalChangeAsync(XamlRoot? root, string fileName, bool saving)
        => await ShowAsync(new ContentDialog
        {
            Title = AppText.F($"{fileName} changed on disk"),
            Content = Body(saving
                ? AppText.T("Another program changed this file since it was opened. Overwrite the version on disk with yours, or reload it and lose your changes?")
                : AppText.T("Another program changed this file while it has unsaved changes here. Keep your version, or reload the file from disk and lose your changes?")),
            PrimaryButtonText = saving ? AppText.T("Overwrite") : AppText.T("Keep My Version"),
            SecondaryButtonText = AppText.T("Reload from Disk"),
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        }, root) switch
        {
            ContentDialogResult.Primary => ExternalChangeChoice.Overwrite,
            ContentDialogResult.Secondary => ExternalChangeChoice.ReloadFromDisk,
            _ => ExternalChangeChoice.Cancel,
        };

    /// <summary>
    /// A one-line prompt; null on cancel. The validator returns an error message, which keeps the
    /// dialog open, or null.
    /// </summary>
    public static async Task<string?> PromptAsync(XamlRoot? root, string title, string label, string initial, string actionText,
        Func<string, string?>? validate = null)
    {
        var box = new TextBox { Header = label, Text = initial, IsSpellCheckEnabled = false, MinWidth = 320 };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeService.Brush("PyErrorBrush"), Visibility = Visibility.Collapsed };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new StackPanel { Spacing = 8, Children = { box, error } },
            PrimaryButtonText = actionText,
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = initial.Trim().Length > 0,
        };
        box.TextChanged += (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
            error.Visibility = Visibility.Collapsed;
        };
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (validate?.Invoke(box.Text.Trim()) is { } message)
            {
                error.Text = message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
        return await ShowAsync(dialog, root) == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    /// <summary>A multi-line prompt (breakpoint conditions); null on cancel, empty allowed.</summary>
    public static async Task<string?> ExpandablePromptAsync(XamlRoot? root, string title, string? initial, string caption, string label,
        string? placeholder = null, string? actionText = null, string? hintText = null)
    {
        var box = new TextBox
        {
            Header = label, Text = initial ?? "", PlaceholderText = placeholder ?? "",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MinWidth = 360,
            IsSpellCheckEnabled = false, FlowDirection = FlowDirection.LeftToRight,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas"),
        };
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = caption, Foreground = ThemeService.Brush("PyMutedTextBrush") });
        content.Children.Add(box);
        if (hintText is not null)
            content.Children.Add(new TextBlock { Text = hintText, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = ThemeService.Brush("PyMutedTextBrush") });
        box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        return await ShowAsync(new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = actionText ?? AppText.T("OK"),
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        }, root) == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    /// <summary>Any file when no extension is given (".exe" style otherwise); null on cancel.</summary>
    public static async Task<string?> PickFileAsync(Window owner, params string[] extensions)
    {
        var picker = new FileOpenPicker { ViewMode = PickerViewMode.List };
        foreach (var extension in extensions.Length == 0 ? ["*"] : extensions)
            picker.FileTypeFilter.Add(extension);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowChrome.Handle(owner));
        return (await picker.PickSingleFileAsync())?.Path;
    }

    public static async Task<string?> PickFolderAsync(Window owner)
    {
        var picker = new FolderPicker { ViewMode = PickerViewMode.List };
        picker.FileTypeFilter.Add("*");
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowChrome.Handle(owner));
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    public static async Task<string?> PickSaveFileAsync(Window owner, string suggestedName, string typeLabel, IList<string> extensions)
    {
        var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedName) };
        picker.FileTypeChoices.Add(typeLabel, extensions);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowChrome.Handle(owner));
        return (await picker.PickSaveFileAsync())?.Path;
    }

    private static TextBlock Body(string message) => new() { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
}
