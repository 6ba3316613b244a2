/*
 * Holds one chat message as an observable view model. Its display properties (author, alignment,
 * brush and visibilities) are derived from FromUser, Text and ResponseError. Setting Text or
 * ResponseError raises change notifications for the properties that depend on them. Setting
 * CanRetry re-evaluates RetryCommand, which calls the RetryRequested callback assigned by the
 * row's owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Services;
using PyEditor.Core.Localization;

namespace PyEditor.App.Panels;

/// <summary>A single chat message.</summary>
public sealed partial class ChatRow : ObservableObject
{
    public override string ToString() => $"{Author}: {Text}";

    public ChatRow(bool fromUser, string text)
    {
        FromUser = fromUser;
        Text = text;
        // The can-execute lambda reads CanRetry, so the command stays disabled until CanRetry is
        // set true. Executing it with no RetryRequested handler does nothing.
        RetryCommand = new RelayCommand(() => RetryRequested?.Invoke(), () => CanRetry);
    }

    public bool FromUser { get; }

    public string Author => FromUser ? AppText.T("You") : AppText.T("Assistant");

    public HorizontalAlignment Alignment => FromUser ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;

    public Brush Background => ThemeService.Brush(FromUser ? "PyAccentSubtleBrush" : "PyRaisedBrush");

    /// <summary>
    /// Action buttons show only on assistant messages containing a triple-backtick fence; a user
    /// message with a fence keeps them collapsed.
    /// </summary>
    public Visibility ActionsVisibility => !FromUser && Text.Contains("```") ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This is empty while ResponseError is null, which matches ErrorVisibility being collapsed.
    /// </summary>
    public string InterruptedLabel => ResponseError is { } error
        ? AppText.T("Response interrupted: ") + error
        : "";

    public Visibility ErrorVisibility => ResponseError is null ? Visibility.Collapsed : Visibility.Visible;

    public Action? RetryRequested { get; set; }

    public IRelayCommand RetryCommand { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InterruptedLabel), nameof(ErrorVisibility))]
    public partial string? ResponseError { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    public partial bool CanRetry { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionsVisibility))]
    public partial string Text { get; set; }
}
