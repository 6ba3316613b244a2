namespace PyEditor.App;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.Desktop;

/// <summary>One top-level editor window for a project: file tree (left),
/// code hosts (center), and the tool panels (right).</summary>
public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    // ----- layout -----

    /// <summary>One tab header's layout, for diagnostics.</summary>
    private static object DescribeTab(TabViewItem t) => new
    {
        Path = ((EditorDocument)t.Tag).Path,
        MaxWidth = (t.Header as TextBlock)?.MaxWidth,
        ActualWidth = (t.Header as TextBlock)?.ActualWidth,
        Trimming = (t.Header as TextBlock)?.TextTrimming.ToString(),
        ToolTip = ToolTipService.GetToolTip(t)?.ToString(),
    };
}
