namespace PyEditor.App;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Panels;
using PyEditor.App.Views;
using PyEditor.Core.Debugging;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Desktop;
using Windows.ApplicationModel.DataTransfer;

/// <summary>One top-level editor window for a project: file tree (left),
/// code hosts (center), and the tool panels (right).</summary>
public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    // ----- code area menu -----

    /// <summary>Fills the code area's context menu. <paramref name="gutterLine"/>
    /// is the line under the pointer, <paramref name="line"/> the caret line.</summary>
    private void FillCodeMenu(MenuFlyout menu, int gutterLine, int? line,
        IEnumerable<BreakpointSpec> breakpoints)
    {
        // Routes through the window's command dispatcher. The task is discarded, so the click
        // handler returns before the command finishes.
        void Add(string text, string command, string gesture = null)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (gesture is not null)
            {
                // Only sets the shortcut text shown on the item. It does not bind the key.
                item.KeyboardAcceleratorTextOverride = gesture;
            }
            item.Click += (_, _) => _ = ExecuteAsync(command);
            menu.Items.Add(item);
        }

        // Unlike Add, this sends the command straight to the editor host and not through
        // ExecuteAsync.
        void AddAce(string text, string aceCommand, string gesture = null)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (gesture is not null)
            {
                item.KeyboardAcceleratorTextOverride = gesture;
            }
            item.Click += (_, _) => _ = Workspace.Editor.RunCommandAsync(aceCommand);
            menu.Items.Add(item);
        }

        // Breakpoint items follow the gutter line under the pointer, not the caret line.
        var hasBreakpoint = breakpoints.Any(b => b.Line == gutterLine);

        var toggle = new MenuFlyoutItem { Text = AppText.T("Toggle Breakpoint", null) };
        toggle.Click += async (_, _) => await Workspace.ToggleBreakpointAsync(gutterLine);
        menu.Items.Add(toggle);

        if (hasBreakpoint)
        {
            // Captured when the menu is built, so a click still targets this file even if the
            // current document changes before it.
            var path = Workspace.CurrentPath;
            // Cannot throw, because this branch runs only when Any found a match on the same line.
            var breakpoint = breakpoints.First(b => b.Line == gutterLine);

            var enable = new MenuFlyoutItem { Text = AppText.T("Enable/Disable Breakpoint", null) };
            enable.Click += async (_, _) =>
                await Workspace.ToggleBreakpointEnabled(path, gutterLine);
            menu.Items.Add(enable);

            var condition = new MenuFlyoutItem { Text = AppText.T("Edit Condition…", null) };
            condition.Click += async (_, _) =>
            {
                var text = await Services.Dialogs.PromptAsync(Content.XamlRoot,
                    AppText.T("Breakpoint Condition", null),
                    AppText.T("Python expression (empty for unconditional)", null),
                    breakpoint.Condition ?? "", AppText.T("Save", null), null, true);
                // A null result means the prompt was cancelled. An empty string is still saved and
                // clears the condition.
                if (text is not null)
                {
                    await Workspace.SetBreakpointCondition(path, gutterLine, text);
                }
            };
            menu.Items.Add(condition);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        AddAce(AppText.T("Cut", null), "cut", "Ctrl+X");

        // The clipboard is read here and handed to the host.
        var paste = new MenuFlyoutItem { Text = AppText.T("Paste", null), KeyboardAcceleratorTextOverride = "Ctrl+V" };
        paste.Click += async (_, _) =>
        {
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.Text))
            {
                await Editor.PasteAsync(await content.GetTextAsync());
            }
        };
        menu.Items.Add(paste);
        AddAce(AppText.T("Select All", null), "selectall", "Ctrl+A");
        Add(AppText.T("Format Document", null), "format", "Shift+Alt+F");

        menu.Items.Add(new MenuFlyoutSeparator());
        var ask = new MenuFlyoutItem { Text = AppText.T("Ask Assistant", null) };
        ask.Click += async (_, _) =>
        {
            var selected = await Workspace.Editor.GetSelectedTextAsync();
            // Shows the panel before the question is handed to it.
            ShowRight("assistant", false);
            Panel<AssistantPanel>("assistant").AskAbout(selected);
        };
        menu.Items.Add(ask);

        var runToCursor = new MenuFlyoutItem { Text = AppText.T("Run to Cursor", null) };
        // Uses the caret line, which may be null, rather than the gutter line.
        runToCursor.Click += async (_, _) =>
            await Panel<DebugPanel>("debug").RunToCursorAsync(line);
        menu.Items.Add(runToCursor);
    }

    private static MenuFlyoutItem FindMenuItem(MenuFlyout menu, string text) =>
        menu.Items.OfType<MenuFlyoutItem>().FirstOrDefault(i => i.Text == text);

    // ----- tab menu -----

    /// <summary>Fills a tab's context menu with the document-scoped actions.</summary>
    private void FillTabMenu(MenuFlyout menu, EditorDocument document)
    {
        void Add(string text, Func<Task> action)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }

        Add(AppText.T("Save As…", null), async () =>
        {
            // SaveAsAsync works on the selected document, so this tab is selected first.
            await Workspace.SelectAsync(document, null, 1);
            await SaveAsAsync();
        });
        Add(AppText.T("Close", null), () => Workspace.CloseAsync(document));
        Add(AppText.T("Close Others", null), async () =>
        {
            // Takes a snapshot with ToList because closing removes entries from Documents while
            // the loop runs.
            foreach (var other in Workspace.Documents.Where(d => d != document).ToList())
            {
                // Stops at the first close that returns false. The remaining documents stay open
                // and no more prompts are shown.
                if (!await Workspace.CloseAsync(other))
                {
                    return;
                }
            }
        });
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(AppText.T("Copy Path", null), () =>
        {
            CopyText(document.Path);
            return Task.CompletedTask;
        });
        Add(AppText.T("Copy Relative Path", null), () =>
        {
            // Falls back to the absolute path when Relative returns null.
            CopyText(ProjectPaths.Relative(document.Path, Workspace.Project.Root) ?? document.Path);
            return Task.CompletedTask;
        });
        Add(AppText.T("Reveal in File Explorer", null), () =>
        {
            RevealInExplorer(document.Path);
            return Task.CompletedTask;
        });
        Add(AppText.T("Pin", null), () =>
        {
            Panel<PinsPanel>("pins").Pin(document.Path);
            return Task.CompletedTask;
        });
        // Opens the dialog from this window's XamlRoot so it appears over this window.
        Add(AppText.T("Local History…", null), () =>
            Services.Dialogs.ShowAsync(new LocalHistoryDialog(Workspace, document), Content.XamlRoot));
    }

    // ----- layout -----

    /// <summary>The window geometry and the tab header layout, for diagnostics.</summary>
    private object DescribeLayout() => new
    {
        Window = Settings.Window is { } a ? new { a.X, a.Y, a.Width, a.Height } : null,
        Tabs = Tabs.TabItems.OfType<TabViewItem>().Select(t => new
        {
            Path = ((EditorDocument)t.Tag).Path,
            MaxWidth = (t.Header as TextBlock)?.MaxWidth,
            ActualWidth = (t.Header as TextBlock)?.ActualWidth,
            Trimming = (t.Header as TextBlock)?.TextTrimming.ToString(),
            ToolTip = ToolTipService.GetToolTip(t)?.ToString(),
        }).ToArray(),
    };
}
