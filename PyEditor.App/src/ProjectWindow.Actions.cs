/*
 * Provides the project window's editor actions, its editor and gutter context menus, clipboard and
 * Explorer helpers, and its close sequence. Reformatting and import organizing both follow the
 * same path: read the selected Python document's text, confirm Ruff use if needed, call the tool,
 * and replace editor content only when the result differs. Each context menu is built afresh and
 * stored in _editorContextMenu, which ShowEditorMenu and InvokeEditorMenu then read. Closing goes
 * through TryCloseAsync, which sets _closingConfirmed once documents are confirmed and panels are
 * shut down, so a later close request passes OnClosing without being cancelled again.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PyEditor.App.Panels;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Debugging;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Settings;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using Dialogs = PyEditor.App.Services.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PyEditor.App;

public sealed partial class ProjectWindow
{
    // ---------------------------------------------------------------------- actions

    private async Task<bool> ConfirmRuffAsync(string action)
    {
        // Without a Ruff executable no dialog is shown and true is returned, so the calling action
        // goes on to its tool call.
        if (Workspace.Tools.RuffExecutable() is null) return true;
        // The dialog appears only when the project root holds formatter configuration that Ruff
        // ignores; those names are joined with commas into the message.
        var ignored = FormatterConfiguration.IgnoredConfigurationNames(Workspace.Project.Root);
        return ignored.Count == 0 || await Dialogs.ConfirmAsync(
            Content.XamlRoot,
            AppText.F($"Use Ruff for {action}?"),
            AppText.F($"This action uses Ruff and its own configuration. It does not read {string.Join(", ", ignored)} settings found in this project, so the resulting style may differ."),
            AppText.T("Use Ruff"));
    }

    /// <summary>
    /// Returns quietly, before any confirmation, when nothing is selected, the document is not
    /// Python, or its text cannot be read.
    /// </summary>
    private async Task FormatDocumentAsync()
    {
        var document = Workspace.Selected;
        if (document is null || !document.IsPython) return;
        string? text = await Workspace.TextOfAsync(document);
        if (text is null) return;
        if (!await ConfirmRuffAsync(AppText.T("Reformat Code"))) return;
        var (formatted, error) = await Workspace.Tools.FormatAsync(document.Path, text);
        // A null result means the formatter failed; when no error text came back either, a generic
        // message is shown instead.
        if (formatted is null)
        {
            await Dialogs.ShowMessageAsync(Content.XamlRoot,
                AppText.T("Format Document"), error ?? AppText.T("The formatter did not return a result."));
            return;
        }
        // Content is replaced only when the formatter changed something, so an already formatted
        // file leaves the editor untouched.
        if (formatted != text) await Workspace.Editor.ReplaceContentAsync(formatted);
    }

    /// <summary>
    /// Follows the same steps as FormatDocumentAsync, but with the import-organizing tool and its
    /// own dialog title.
    /// </summary>
    private async Task OrganizeImportsAsync()
    {
        var document = Workspace.Selected;
        if (document is null || !document.IsPython) return;
        string? text = await Workspace.TextOfAsync(document);
        if (text is null) return;
        if (!await ConfirmRuffAsync(AppText.T("Optimize Imports"))) return;
        var (organized, error) = await Workspace.Tools.OrganizeImportsAsync(document.Path, text);
        if (organized is null)
        {
            await Dialogs.ShowMessageAsync(Content.XamlRoot,
                AppText.T("Organize Imports"), error ?? AppText.T("No result."));
            return;
        }
        if (organized != text) await Workspace.Editor.ReplaceContentAsync(organized);
    }

    private async Task RunSelectionInConsoleAsync()
    {
        string selection = await Workspace.Editor.GetSelectedTextAsync();
        // An empty or whitespace-only selection sends nothing and leaves the console dock as it
        // is.
        if (string.IsNullOrWhiteSpace(selection)) return;
        ShowDock("console");
        await Panel<ConsolePanel>("console").SendCodeAsync(selection, show: true);
    }

    private async Task AboutAsync()
    {
        await Dialogs.ShowMessageAsync(Content.XamlRoot,
            AppText.T("Py Editor for Windows"),
            AppText.F($"Version {AppServices.Version}\nA Python IDE with a bundled Python runtime and offline tools.\n\n© Example Labs\nhttps://pyeditor.example"));
    }

    public object ShowEditorMenu()
    {
        // Builds the editing menu with no gutter line at the fixed point (16, 16) and returns each
        // plain item's text and shortcut; separators are skipped by OfType.
        ShowEditorContextMenu(null, 16, 16);
        return new
        {
            items = _editorContextMenu?.Items
                .OfType<MenuFlyoutItem>()
                .Select(i => new { text = i.Text, shortcut = i.KeyboardAcceleratorTextOverride })
                .ToArray()
        };
    }

    public bool InvokeEditorMenu(string text)
    {
        // Matches the last built editor menu by exact displayed text, which is localized, and
        // returns false when no menu exists or no item matches.
        var item = _editorContextMenu?.Items
            .OfType<MenuFlyoutItem>()
            .FirstOrDefault(i => i.Text == text);
        return item is not null && InvokeMenuItem(item, _editorContextMenu!);
    }

    private void ShowEditorContextMenu(int? line, double x, double y)
    {
        // A gutter line selects the breakpoint menu, and null selects the editing menu; both end
        // with Run to Cursor.
        var menu = new MenuFlyout();
        if (line is int gutterLine)
        {
            string? path = Workspace.Selected?.Path;
            // The lookup needs a selected document path; without one, or with no breakpoint on
            // that line, the toggle reads "Add Breakpoint".
            var breakpoint = path is null ? null : Workspace.BreakpointSpecsFor(path).FirstOrDefault(b => b.Line == gutterLine);
            var toggle = new MenuFlyoutItem
            {
                Text = breakpoint is null ? AppText.T("Add Breakpoint") : AppText.T("Remove Breakpoint"),
                KeyboardAcceleratorTextOverride = "F9",
            };
            // The toggle task is discarded, so its completion and any exception are not awaited by
            // the menu.
            toggle.Click += (_, _) => _ = Workspace.ToggleBreakpointAsync(gutterLine);
            menu.Items.Add(toggle);
            // The enable and condition items are added only for a breakpoint that already exists
            // on this line.
            if (breakpoint is not null && path is not null)
            {
                var enabled = new MenuFlyoutItem
                {
                    Text = breakpoint.Enabled
                        ? AppText.T("Disable Breakpoint")
                        : AppText.T("Enable Breakpoint"),
                };
                enabled.Click += (_, _) => _ = Workspace.ToggleBreakpointEnabled(path, gutterLine);
                menu.Items.Add(enabled);
                var condition = new MenuFlyoutItem
                {
                    Text = AppText.T("Edit Breakpoint Condition…"),
                };
                condition.Click += async (_, _) =>
                {
                    // The prompt starts from the condition captured when the menu was built, not
                    // from a fresh lookup.
                    string current = breakpoint.Condition;
                    // The gutter line is one-based, like the breakpoint lines it is matched against.
                    string caption = AppText.F($"Line {gutterLine}");
                    string? value = await Dialogs.ExpandablePromptAsync(
                        Content.XamlRoot,
                        AppText.T("Edit Breakpoint Condition"),
                        current,
                        caption,
                        AppText.T("Condition"),
                        placeholder: AppText.T("Break only when this Python expression is true"),
                        actionText: AppText.T("Apply"),
                        hintText: AppText.T("Leave empty to stop every time this line executes."));
                    // A cancelled prompt returns null and leaves the condition unchanged; an empty
                    // string is applied, which the hint text says makes the line stop every time.
                    if (value is not null) await Workspace.SetBreakpointCondition(path, gutterLine, value);
                };
                menu.Items.Add(condition);
            }
        }
        else
        {
        // Entry items run an editor command directly, while Command items go through ExecuteAsync.
        Entry(AppText.T("Undo"), "undo", "Ctrl+Z"); Entry(AppText.T("Redo"), "redo", "Ctrl+Y");
        menu.Items.Add(new MenuFlyoutSeparator());
        Entry(AppText.T("Cut"), "cut", "Ctrl+X"); Entry(AppText.T("Copy"), "copy", "Ctrl+C");
        var paste = new MenuFlyoutItem { Text = AppText.T("Paste"), KeyboardAcceleratorTextOverride = "Ctrl+V" };
        // The clipboard is read here and handed to the editor, which cannot read it itself.
        paste.Click += async (_, _) =>
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                await Editor.PasteAsync(await content.GetTextAsync());
        };
        menu.Items.Add(paste);
        Entry(AppText.T("Select All"), "selectall", "Ctrl+A");
        menu.Items.Add(new MenuFlyoutSeparator());
        Command(AppText.T("Go to Definition"), "explore.definition", "F12");
        Command(AppText.T("Find References"), "explore.references", "Shift+F12");
        Command(AppText.T("Quick Documentation"), "explore.documentation", "F1");
        Command(AppText.T("Rename Symbol…"), "transform.rename", "F2");
        menu.Items.Add(new MenuFlyoutSeparator());
        Command(AppText.T("Format Document"), "transform.format", "Shift+Alt+F");
        Command(AppText.T("Toggle Comment"), "edit.comment", "Ctrl+/");
        Command(AppText.T("Run Selection in Console"), "run.selection");
        var ask = new MenuFlyoutItem { Text = AppText.T("Ask AI About Selection") };
        ask.Click += async (_, _) =>
        {
            // The selection is passed as it is, so an empty selection still opens the assistant
            // with an empty question.
            var selected = await Workspace.Editor.GetSelectedTextAsync();
            // The panel is shown before the question is handed to it.
            ShowRight("assistant", false);
            Panel<AssistantPanel>("assistant").AskAbout(selected);
        };
        menu.Items.Add(ask);
        menu.Items.Add(new MenuFlyoutSeparator());
        Command(AppText.T("Run File"), "run.run", "F5");
        }
        // Run to Cursor is disabled unless the debugger is paused.
        var cursor = new MenuFlyoutItem { Text = AppText.T("Run to Cursor"), KeyboardAcceleratorTextOverride = "Ctrl+F10", IsEnabled = DebuggerPaused };
        cursor.Click += (_, _) => _ = ExecuteAsync("run.toCursor");
        menu.Items.Add(cursor);
        // The menu is stored before it is shown, so ShowEditorMenu can read the items that were
        // just built.
        _editorContextMenu = menu;
        // The menu appears 40 units below the given y coordinate, at the same x.
        menu.ShowAt(Editor, new FlyoutShowOptions { Position = new Windows.Foundation.Point(x, y + 40) });

        // Adds an item that forwards its command name to the editor when clicked.
        void Entry(string label, string command, string shortcut)
        {
            var item = new MenuFlyoutItem { Text = label, KeyboardAcceleratorTextOverride = shortcut };
            item.Click += (_, _) => _ = Editor.RunCommandAsync(command);
            menu.Items.Add(item);
        }

        // Adds an item that runs a window command; a null shortcut shows no accelerator text.
        void Command(string label, string command, string? shortcut = null)
        {
            var item = new MenuFlyoutItem { Text = label, KeyboardAcceleratorTextOverride = shortcut };
            item.Click += (_, _) => _ = ExecuteAsync(command);
            menu.Items.Add(item);
        }
    }

    public static void CopyText(string text)
    {
        // The new package replaces the whole clipboard content with plain text only.
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    public static void RevealInExplorer(string path)
    {
        // An existing file opens its folder with the file selected; any other path is opened
        // directly. The quotes keep paths with spaces whole.
        string arguments = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
        Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
    }

    /// <summary>
    /// The window closes only when TryCloseAsync reports that closing was confirmed.
    /// </summary>
    private async Task CloseWindowAsync() { if (await TryCloseAsync()) CloseConfirmedWindow(); }

    private void CloseConfirmedWindow()
    {
        // The editor is stopped before the window closes.
        Editor.Stop();
        Close();
    }

    private async void OnClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // After confirmation, a close request only stops the editor and is allowed through.
        if (_closingConfirmed)
        {
            Editor.Stop();
            return;
        }
        // Cancel is set before the first await because the event reads it once the handler returns
        // there; the close is then redone after confirmation.
        args.Cancel = true;
        if (await TryCloseAsync()) CloseConfirmedWindow();
    }

    public async Task<bool> TryCloseAsync()
    {
        // Repeated calls after a confirmed close return true without prompting or shutting panels
        // down again.
        if (_closingConfirmed) return true;
        // Declining the unsaved-document prompt keeps the window open and changes no state.
        if (!await Workspace.ConfirmCloseAllAsync()) return false;
        // The layout is saved while the panels still exist, before any of them are closed or
        // disposed.
        SaveLayout();
        // Test panels and then debug panels are closed one at a time, and every disposable panel
        // is disposed afterwards.
        foreach (var tests in _panels.Values.OfType<TestsPanel>()) await tests.CloseAsync();
        foreach (var debug in _panels.Values.OfType<DebugPanel>()) await debug.CloseAsync();
        foreach (var panel in _panels.Values.OfType<IDisposable>()) panel.Dispose();
        // The flag is set only after every step succeeded, so OnClosing lets the next close
        // request through.
        _closingConfirmed = true;
        return true;
    }

    /// <summary>
    /// A run entry in the set also hides the debug and console panels, even when they are not
    /// listed themselves.
    /// </summary>
    internal static bool IsPanelHidden(HashSet<string> hidden, string id)
        => hidden.Contains(id) || ((id == "debug" || id == "console") && hidden.Contains("run"));
}
