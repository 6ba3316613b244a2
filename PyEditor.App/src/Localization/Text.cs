/*
 * Provides attached string properties for XAML. Each property's change callback passes the new
 * value through AppText.T and writes the result to a matching property on the target. Most
 * callbacks switch on the target type and ignore other types, so a property set on an unsupported
 * control only stores the value. Tool tip and accessible name are applied to any target. The
 * lookup runs only when the attached value changes, so the displayed text is not refreshed later
 * unless the property is assigned again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PyEditor.Core.Localization;

namespace PyEditor.App.Localization;

/// <summary>
/// Attached properties that set localized text (looked up through AppText) on
/// Text, Content, Header, PlaceholderText, tool tips, automation names and
/// InfoBar titles.
/// </summary>
public sealed class Text : DependencyObject {
    /// <summary>
    /// Value fills Text on TextBlock, MenuFlyoutItem and MenuFlyoutSubItem only.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.RegisterAttached("Value", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnValueChanged));
    public static string GetValue(DependencyObject target) => (string)target.GetValue(ValueProperty);
    public static void SetValue(DependencyObject target, string value) => target.SetValue(ValueProperty, value);
    private static void OnValueChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        // Clearing the property passes a null NewValue into AppText.T.
        var value = AppText.T((string)args.NewValue);
        switch (target) {
            case TextBlock textBlock:
                textBlock.Text = value;
                break;
            case MenuFlyoutItem item:
                item.Text = value;
                break;
            case MenuFlyoutSubItem subItem:
                subItem.Text = value;
                break;
        }
    }

    /// <summary>
    /// Content applies to any ContentControl, including buttons, and the translated string becomes
    /// the content directly.
    /// </summary>
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.RegisterAttached("Content", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnContentChanged));
    public static string GetContent(DependencyObject target) => (string)target.GetValue(ContentProperty);
    public static void SetContent(DependencyObject target, string value) => target.SetValue(ContentProperty, value);
    private static void OnContentChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        var value = AppText.T((string)args.NewValue);
        if (target is ContentControl control) control.Content = value;
    }

    /// <summary>
    /// Header applies only to TextBox and ComboBox.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.RegisterAttached("Header", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnHeaderChanged));
    public static string GetHeader(DependencyObject target) => (string)target.GetValue(HeaderProperty);
    public static void SetHeader(DependencyObject target, string value) => target.SetValue(HeaderProperty, value);
    private static void OnHeaderChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        var value = AppText.T((string)args.NewValue);
        switch (target) {
            case TextBox textBox:
                textBox.Header = value;
                break;
            case ComboBox comboBox:
                comboBox.Header = value;
                break;
        }
    }

    /// <summary>
    /// Placeholder applies only to TextBox and AutoSuggestBox.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnPlaceholderChanged));
    public static string GetPlaceholder(DependencyObject target) => (string)target.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject target, string value) => target.SetValue(PlaceholderProperty, value);
    private static void OnPlaceholderChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        var value = AppText.T((string)args.NewValue);
        switch (target) {
            case TextBox textBox:
                textBox.PlaceholderText = value;
                break;
            case AutoSuggestBox suggestBox:
                suggestBox.PlaceholderText = value;
                break;
        }
    }

    public static readonly DependencyProperty ToolTipProperty =
        DependencyProperty.RegisterAttached("ToolTip", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnToolTipChanged));
    public static string GetToolTip(DependencyObject target) => (string)target.GetValue(ToolTipProperty);
    public static void SetToolTip(DependencyObject target, string value) => target.SetValue(ToolTipProperty, value);
    private static void OnToolTipChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        // The tool tip is set on any DependencyObject, with no type filter.
        ToolTipService.SetToolTip(target, AppText.T((string)args.NewValue));
    }

    public static readonly DependencyProperty AccessibleNameProperty =
        DependencyProperty.RegisterAttached("AccessibleName", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnAccessibleNameChanged));
    public static string GetAccessibleName(DependencyObject target) => (string)target.GetValue(AccessibleNameProperty);
    public static void SetAccessibleName(DependencyObject target, string value) => target.SetValue(AccessibleNameProperty, value);
    private static void OnAccessibleNameChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        // The automation name is likewise set on any target, so screen readers get the translated
        // text.
        AutomationProperties.SetName(target, AppText.T((string)args.NewValue));
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached("Title", typeof(string), typeof(Text),
            new PropertyMetadata(null, OnTitleChanged));
    public static string GetTitle(DependencyObject target) => (string)target.GetValue(TitleProperty);
    public static void SetTitle(DependencyObject target, string value) => target.SetValue(TitleProperty, value);
    private static void OnTitleChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        // Title applies only to InfoBar; other targets ignore it.
        if (target is InfoBar infoBar) infoBar.Title = AppText.T((string)args.NewValue);
    }
}
