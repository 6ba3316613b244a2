/*
 * Shows one modal filter-list dialog for three uses: picking a project file, jumping to a Python
 * outline symbol, or choosing a command. Each public method turns its source into (Value, Label)
 * pairs. PickAsync shows the labels and re-ranks them with Score on every keystroke. It returns
 * the Value of the chosen row, or null when the dialog is closed without a choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Structure;

namespace PyEditor.App.Views;

/// <summary>Quick Open (Ctrl+P) and Go to Symbol (Ctrl+Shift+O) — a filterable list with keyboard navigation.</summary>
public static class QuickOpenDialog
{
    public static async Task<string?> PickFileAsync(XamlRoot root, string projectRoot)
    {
        // Runs the tree walk on a worker thread and stops after 20000 files. Value is the full
        // path; Label is the project-relative path, or the full path when Relative returns null.
        var items = await Task.Run(() => FileTreeWalker.Files(projectRoot)
            .Take(20000).Select(f => (f, ProjectPaths.Relative(f, projectRoot) ?? f)).ToList());
        return await PickAsync(root, AppText.T("Go to File"), AppText.T("Type part of a file name"), items);
    }

    public static async Task<int?> PickSymbolAsync(XamlRoot root, string source)
    {
        var symbols = PythonOutline.Flatten(PythonOutline.Parse(source))
            .Select(s => (s.Line.ToString(), AppText.F($"{s.Name}{(s.Signature.StartsWith('(') ? s.Signature : "")}   · {AppText.T(s.Kind.ToString())} · line {s.Line}"))).ToList();
        string? picked = await PickAsync(root, AppText.T("Go to Symbol"), AppText.T("Type a class or function name"), symbols);
        // Only the line-number strings built above can come back here, so they are parsed back
        // into the line.
        return picked is null ? null : int.Parse(picked);
    }

    /// <summary>Command Palette (Ctrl+Shift+P) — fuzzy-search over the menu/command names.</summary>
    public static Task<string?> PickCommandAsync(XamlRoot root, IReadOnlyList<string> commands) =>
        PickAsync(root, AppText.T("Command Palette"), AppText.T("Type a command"),
            commands.Select(c => (c, c)).ToList());

    /// <summary>Shows a filter box over <paramref name="items"/>; returns the chosen Value.</summary>
    private static async Task<string?> PickAsync(
        XamlRoot root, string title, string placeholder, IReadOnlyList<(string Value, string Label)> items)
    {
        var box = new LiteralTextBox { PlaceholderText = placeholder, MinWidth = 560 };
        var list = new ListView { MaxHeight = 420, SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };
        string? result = null;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new StackPanel { Spacing = 8, Children = { box, list } },
            CloseButtonText = AppText.T("Cancel"),
        };
        // Holds the filtered pairs in display order. Apply and ItemClick index into it, so it must
        // stay aligned with list.ItemsSource.
        List<(string Value, string Label)> shown = new();
        void Filter()
        {
            string query = box.Text.Trim();
            // An empty query shows the first 200 items unranked. Otherwise items scoring 0 are
            // dropped, higher scores come first, shorter labels break ties, and at most 200 are
            // kept.
            shown = (query.Length == 0
                    ? items.Take(200)
                    : items.Select(i => (i, score: Score(i.Label, query)))
                        .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.i.Label.Length)
                        .Take(200).Select(x => x.i))
                .ToList();
            list.ItemsSource = shown.Select(s => s.Label).ToList();
            if (shown.Count > 0) list.SelectedIndex = 0;
        }
        void Apply(int index)
        {
            if (index < 0 || index >= shown.Count) return;
            result = shown[index].Value;
            dialog.Hide();
        }

        box.TextChanged += (_, _) => Filter();
        box.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // When nothing is shown, shown.Count - 1 is -1, so the selection is cleared
                // instead of moving past the end.
                case VirtualKey.Down: list.SelectedIndex = Math.Min(list.SelectedIndex + 1, shown.Count - 1);
                    list.ScrollIntoView(list.SelectedItem); e.Handled = true; break;
                case VirtualKey.Up: list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0);
                    list.ScrollIntoView(list.SelectedItem); e.Handled = true; break;
                // With no selection, -1 is passed and Apply ignores it.
                case VirtualKey.Enter: Apply(list.SelectedIndex); e.Handled = true; break;
            }
        };
        // Rows are found by label text, so duplicate labels resolve to the first match.
        list.ItemClick += (_, e) => Apply(shown.FindIndex(s => s.Label == (string)e.ClickedItem));
        box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        // Filters once before showing so the list is filled before any typing.
        Filter();
        await Dialogs.ShowAsync(dialog, root);
        // Stays null unless Apply ran, so Cancel yields null.
        return result;
    }

    /// <summary>Fuzzy score: exact sub-string wins, then an in-order character match.</summary>
    internal static int Score(string candidate, string query)
    {
        // File-name matches rank highest. For "src/main.py" and query "main", the score is 1000 -
        // 7 + 500 = 1493. A match elsewhere in the path scores 600 minus the path length.
        string name = Path.GetFileName(candidate);
        if (name.Contains(query, StringComparison.OrdinalIgnoreCase))
            return 1000 - name.Length + (name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 500 : 0);
        if (candidate.Contains(query, StringComparison.OrdinalIgnoreCase)) return 600 - candidate.Length;
        // Subsequence scoring gives 10 per character plus 5 per consecutive run. For "mpy" against
        // "main.py", m scores 15, p scores 10 and y scores 15, for a total of 40.
        int score = 0, at = 0, streak = 0;
        foreach (char ch in query)
        {
            int found = candidate.IndexOf(ch.ToString(), at, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return 0; // not a subsequence at all
            streak = found == at ? streak + 1 : 0;
            score += 10 + streak * 5;
            at = found + 1;
        }
        return score;
    }
}
