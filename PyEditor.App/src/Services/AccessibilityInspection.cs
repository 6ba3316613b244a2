/*
 * Walks a XAML visual tree breadth-first so that automation can inspect and drive the controls in
 * it. Elements yields the FrameworkElements that are not inside a collapsed subtree, and the other
 * three methods build on that walk. Read turns the interactive controls and the list item peers
 * into anonymous snapshot objects. Invoke triggers the first matching element that supports
 * invoking, and Select toggles a selection item found by its automation id.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Views.Settings;

namespace PyEditor.App.Services;

public static class AccessibilityInspection
{
    /// <summary>
    /// Lazy breadth-first walk that runs only while the result is enumerated. A node that is not a
    /// FrameworkElement is not yielded, but its children are still visited.
    /// </summary>
    public static IEnumerable<FrameworkElement> Elements(DependencyObject root)
    {
        var pending = new Queue<DependencyObject>();
        pending.Enqueue(root);
        while (pending.TryDequeue(out var node))
        {
            // A collapsed element is skipped together with its whole subtree, because its children
            // are never enqueued. A collapsed root therefore yields nothing.
            if (node is FrameworkElement { Visibility: Visibility.Collapsed })
                continue;
            if (node is FrameworkElement element)
                yield return element;
            var count = VisualTreeHelper.GetChildrenCount(node);
            for (var i = 0; i < count; i++)
                pending.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    public static object Read(FrameworkElement root, IEnumerable<SelectableToolButton>? tools = null)
    {
        var controls = new List<object>();
        var elements = Elements(root).ToList();
        // Tool buttons that the walk did not yield are added, so they are still reported when they
        // lie outside root or under a collapsed parent.
        if (tools is not null)
        {
            foreach (var tool in tools)
                if (!elements.Contains(tool))
                    elements.Add(tool);
        }
        foreach (var element in elements)
        {
            // A ListView reports its items through its automation peer's children rather than
            // through the visual tree. Only ListItem peers are kept, and their AutomationId is
            // left empty. The ListView itself then fails the type filter below, so it gets no
            // entry of its own.
            if (element is ListView list)
            {
                var children = FrameworkElementAutomationPeer.CreatePeerForElement(list)?.GetChildren();
                if (children is not null)
                    for (var i = 0; i < children.Count; i++)
                    {
                        var child = children[i];
                        if (child.GetAutomationControlType() != AutomationControlType.ListItem)
                            continue;
                        var selection = child.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                        controls.Add(new { Kind = "ListItemPeer", Name = child.GetName(), AutomationId = "", IsSelected = selection?.IsSelected });
                    }
            }
            // Only these types produce control entries. Every one of them derives from Control,
            // which is what makes the IsEnabled cast below valid.
            if (element is not
                (TextBox or PasswordBox or ComboBox or ToggleSwitch or RadioButtons or ButtonBase or ListViewItem))
                continue;

            var peer = FrameworkElementAutomationPeer.CreatePeerForElement(element);
            // IsSelected is null when the peer has no SelectionItem pattern, for example on a
            // plain button.
            var selected = peer?.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
            // Header is filled only for TextBox and ToggleSwitch. The TextBox-only fields are null
            // for every other kind.
            controls.Add(new
            {
                Kind = element.GetType().Name,
                Name = peer?.GetName(),
                AutomationId = AutomationProperties.GetAutomationId(element),
                IsSelected = selected?.IsSelected,
                IsEnabled = ((Control)element).IsEnabled,
                element.Language,
                FlowDirection = element.FlowDirection.ToString(),
                Header = element is TextBox textBox ? textBox.Header?.ToString() : (element as ToggleSwitch)?.Header?.ToString(),
                Placeholder = (element as TextBox)?.PlaceholderText,
                IsSpellCheckEnabled = (element as TextBox)?.IsSpellCheckEnabled,
                IsTextPredictionEnabled = (element as TextBox)?.IsTextPredictionEnabled,
                // ComboBox presents a selected ComboBoxItem with its actual Content;
                // Tag carries the stable setting value and must not become the shown text.
                Value = element is ComboBox combo
                    ? combo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() : combo.SelectedItem?.ToString()
                    : null,
            });
        }
        return new
        {
            root.Language, FlowDirection = root.FlowDirection.ToString(),
            Controls = controls.ToArray(), Texts = Ui.VisibleTexts(root),
        };
    }

    /// <summary>
    /// An element matches when its automation id or its peer name equals identity. A match without
    /// an Invoke pattern is passed over and the search continues, and false means no matching
    /// element could be invoked.
    /// </summary>
    public static bool Invoke(FrameworkElement root, string identity)
    {
        foreach (var element in Elements(root))
        {
            var peer = FrameworkElementAutomationPeer.CreatePeerForElement(element);
            if (AutomationProperties.GetAutomationId(element) != identity && peer?.GetName() != identity)
                continue;
            if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke)
            {
                invoke.Invoke();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only the automation id is matched, and only the first match is tried. If that element lacks
    /// a SelectionItem pattern, the method returns false without looking further.
    /// </summary>
    public static bool Select(FrameworkElement root, string identity, bool selected)
    {
        var element = Elements(root).FirstOrDefault(node => AutomationProperties.GetAutomationId(node) == identity);
        if (element is null || FrameworkElementAutomationPeer.CreatePeerForElement(element)?.GetPattern(PatternInterface.SelectionItem) is not ISelectionItemProvider selection) return false;
        if (selected) selection.Select(); else selection.RemoveFromSelection();
        return true;
    }
}
