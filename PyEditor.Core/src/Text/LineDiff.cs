/*
 * Computes a line-level diff between two texts and can render it as unified diff text. Compute
 * splits both texts into lines and runs Myers to get an edit-op string. It then walks that string
 * with one cursor per side to build DiffLine records. Myers saves a copy of its furthest-reaching
 * array at each edit distance, and Backtrack replays those copies from the end to recover the ops.
 * Unified builds on Compute's output and groups nearby changes into hunks.
 */
namespace PyEditor.Core.Text;

/// <summary>
/// The kind of a line in a diff: context lines appear on both sides; only Added and Removed mark changes.
/// </summary>
public enum DiffLineKind { Context, Added, Removed }

/// <summary>
/// OldLine and NewLine are 1-based. OldLine is null for Added lines and NewLine is null for Removed
/// lines.
/// </summary>
public sealed record DiffLine(DiffLineKind Kind, string Text, int? OldLine, int? NewLine);

/// <summary>Line-based diffing: an LCS (Myers) diff plus unified-diff rendering.</summary>
public static class LineDiff
{
    public static IReadOnlyList<DiffLine> Compute(string oldText, string newText)
    {
        string[] a = Split(oldText);
        string[] b = Split(newText);
        string ops = Myers(a, b);
        var result = new List<DiffLine>();
        int ai = 0, bi = 0;
        // Each op uses up exactly one line: ' ' advances both cursors, '-' advances only ai, and
        // '+' advances only bi.
        foreach (char op in ops)
            switch (op)
            {
                case ' ':
                    result.Add(new DiffLine(DiffLineKind.Context, a[ai], ai + 1, bi + 1));
                    ai++; bi++; break;
                case '-':
                    result.Add(new DiffLine(DiffLineKind.Removed, a[ai], ai + 1, null));
                    ai++; break;
                case '+':
                    result.Add(new DiffLine(DiffLineKind.Added, b[bi], null, bi + 1));
                    bi++; break;
            }
        return result;
    }

    /// <summary>Renders the diff as a unified diff with <paramref name="context"/> lines around changes; "" when identical.</summary>
    public static string Unified(string oldText, string newText, string oldLabel, string newLabel, int context = 3)
    {
        IReadOnlyList<DiffLine> lines = Compute(oldText, newText);
        if (lines.All(l => l.Kind == DiffLineKind.Context)) return "";

        var sb = new System.Text.StringBuilder($"--- {oldLabel}\n+++ {newLabel}\n");
        var changeIdx = lines.Select((l, i) => (l, i)).Where(x => x.l.Kind != DiffLineKind.Context).Select(x => x.i).ToList();
        int i0 = 0;
        while (i0 < changeIdx.Count)
        {
            // Group consecutive changes whose positions are at most 2*context lines apart.
            int start = Math.Max(changeIdx[i0] - context, 0);
            int end = i0;
            while (end + 1 < changeIdx.Count && changeIdx[end + 1] - changeIdx[end] <= context * 2) end++;
            int stop = Math.Min(changeIdx[end] + context, lines.Count - 1);
            var hunk = lines.Skip(start).Take(stop - start + 1).ToList();
            // A hunk made only of Added lines has no OldLine, so its old start falls back to 0.
            int oldStart = hunk.FirstOrDefault(l => l.OldLine != null)?.OldLine ?? 0;
            int newStart = hunk.FirstOrDefault(l => l.NewLine != null)?.NewLine ?? 0;
            sb.Append($"@@ -{oldStart},{hunk.Count(l => l.Kind != DiffLineKind.Added)} " +
                      $"+{newStart},{hunk.Count(l => l.Kind != DiffLineKind.Removed)} @@\n");
            foreach (DiffLine l in hunk)
                sb.Append(l.Kind == DiffLineKind.Added ? '+' : l.Kind == DiffLineKind.Removed ? '-' : ' ')
                  .Append(l.Text).Append('\n');
            i0 = end + 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Line endings are normalised from CRLF to LF, and one trailing newline is dropped, so
    /// "a\nb\n" yields two lines and "" yields none.
    /// </summary>
    private static string[] Split(string text) =>
        text.Length == 0 ? [] : text.Replace("\r\n", "\n").Split('\n')[..(text.EndsWith('\n') ? ^1 : ^0)];

    /// <summary>Myers O(ND) diff returning an edit-op string (' ' keep, '-' delete, '+' insert).</summary>
    private static string Myers(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length;
        int max = n + m;
        var trace = new List<int[]>();
        // The array is indexed by diagonal k = x - y plus max, so diagonals -max..max fit in
        // 2*max+2 slots.
        var v = new int[2 * max + 2];
        for (int d = 0; d <= max; d++)
        {
            // The copy is taken before round d, so trace[d] holds the end state of round d-1,
            // which is what Backtrack needs to find each predecessor.
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                // Taking x from diagonal k+1 is a downward step (an insertion), while taking it
                // from k-1 plus one is a rightward step (a deletion).
                int x = (k == -d || (k != d && v[k - 1 + max] < v[k + 1 + max]))
                    ? v[k + 1 + max]
                    : v[k - 1 + max] + 1;
                int y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[k + max] = x;
                if (x >= n && y >= m) return Backtrack(trace, a, b, max);
            }
        }
        return new string(' ', n);
    }

    /// <summary>Reconstructs the edit-op string from the recorded Myers trace.</summary>
    private static string Backtrack(List<int[]> trace, string[] a, string[] b, int max)
    {
        var ops = new System.Text.StringBuilder();
        int x = a.Length, y = b.Length;
        for (int d = trace.Count - 1; d >= 0; d--)
        {
            int[] v = trace[d];
            int k = x - y;
            // Repeats the same choice as Myers, using the saved copy to find which diagonal led to
            // k.
            int prevK = k == -d || (k != d && v[k - 1 + max] < v[k + 1 + max]) ? k + 1 : k - 1;
            int prevX = d == 0 ? 0 : v[prevK + max];
            int prevY = prevX - prevK;
            // Matched lines along the diagonal are emitted first, as keeps, while walking
            // backwards.
            while (x > prevX && y > prevY) { ops.Append(' '); x--; y--; }
            if (d > 0)
            {
                // An unchanged x means the step was vertical, which is an insertion.
                ops.Append(x == prevX ? '+' : '-');
                x = prevX; y = prevY;
            }
        }
        // The ops were appended from last to first, so they are reversed into forward order.
        var chars = ops.ToString().ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }
}
