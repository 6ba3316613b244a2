/*
 * Keeps terminal output as mutable rows with a cursor, so carriage returns, backspaces and a few
 * CSI commands overwrite or erase earlier text the way a terminal does. Append is the only input
 * path. Plain text goes through a fast append-only route; anything else is fed in one character at
 * a time, and an escape sequence can stay buffered across chunk boundaries. Every change updates a
 * running length, and Trim drops the oldest text once that length passes the limit.
 */
using System.Text;

namespace PyEditor.Core.Text;

/// <summary>
/// Bounded text model for the integrated terminal. It accepts the small but
/// essential subset of ANSI/VT100 cursor control emitted by PowerShell, pip,
/// progress bars, and pytest instead of displaying escape bytes as text.
/// </summary>
public sealed class TerminalTextBuffer
{
    /// <summary>
    /// Limit on Length; exceeding it makes Trim cut back to three quarters of it. It also caps how
    /// far CSI G can move the column.
    /// </summary>
    private readonly int _maximumLength;
    private readonly List<StringBuilder> _rows;
    /// <summary>
    /// Holds a pending escape sequence from its ESC onward, and is non-empty only while that
    /// sequence is incomplete.
    /// </summary>
    private readonly StringBuilder _escape = new();
    private int _row;
    private int _column;
    /// <summary>
    /// Always equals Text.Length: every row's characters plus one separator for each row after the
    /// first.
    /// </summary>
    private int _length;
    private string? _cachedText;

    public TerminalTextBuffer(int maxLength = 2_000_000)
    {
        _maximumLength = maxLength;
        _rows = [new StringBuilder()];
    }

    /// <summary>
    /// Joined lazily and reused until the next Append or Clear resets the cache.
    /// </summary>
    public string Text => _cachedText ??= string.Join('\n', _rows.Select(r => r.ToString()));
    public int Length => _length;

    public void Clear()
    {
        _rows.Clear();
        _rows.Add(new StringBuilder());
        _escape.Clear();
        _row = _column = _length = 0;
        _cachedText = null;
    }

    public void Append(string chunk)
    {
        _cachedText = null;
        // The fast path requires no pending escape, the cursor at the very end of the last row,
        // and no control character other than tab and newline. ESC, CR and backspace therefore
        // force the slow path. Under these conditions, plain appending matches per-character
        // processing.
        if (_escape.Length == 0 && _row == _rows.Count - 1 && _column == _rows[_row].Length
            && !chunk.Any(c => c is < (char)32 and not '\t' and not '\n'))
        {
            // For example, ab, newline, cd appends ab, opens a row and appends cd, adding 2 + 1 +
            // 2 = 5 to the length.
            var lines = chunk.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                _rows[_row].Append(lines[i]);
                _column += lines[i].Length;
                _length += lines[i].Length;
                if (i < lines.Length - 1)
                    NewLine();
            }
            Trim();
            return;
        }

        foreach (var character in chunk)
        {
            if (_escape.Length > 0)
            {
                Escape(character);
                continue;
            }
            if (character == '\u001b')
            {
                _escape.Append(character);
            }
            else if (character == '\r')
            {
                // Only the cursor moves here; later writes overwrite the row in place, which is
                // how progress bars redraw a line.
                _column = 0;
            }
            else if (character == '\n')
            {
                NewLine();
            }
            else if (character == '\b')
            {
                _column = Math.Max(0, _column - 1);
            }
            else if (character >= ' ' || character == '\t')
            {
                Write(character);
            }
        }
        Trim();
    }

    private void NewLine()
    {
        // Only leaving the last row adds a row and a separator; after a cursor-up, a newline moves
        // onto an existing row without changing the length.
        if (_row == _rows.Count - 1)
        {
            _rows.Add(new StringBuilder());
            _length++;
        }
        _row++;
        _column = 0;
    }

    private void Write(char c)
    {
        var row = _rows[_row];
        var before = row.Length;
        // Pads with spaces when the cursor is past the row end. Row abc with column 5 plus x
        // becomes abc, two spaces, x, and grows the length by 3; overwriting inside the row adds
        // nothing.
        while (row.Length < _column)
            row.Append(' ');
        if (_column < row.Length)
            row[_column] = c;
        else
            row.Append(c);
        _column++;
        _length += row.Length - before;
    }

    /// <summary>Accepts CSI and OSC controls; all recognized sequences end with 0x40-0x7e or BEL/ST.</summary>
    private void Escape(char c)
    {
        _escape.Append(c);
        if (_escape.Length == 2)
        {
            // Only DCS, SOS, CSI, OSC, PM and APC introducers start a longer
            // sequence; any other two-character escape is complete.
            if (c is not 'P' and not 'X' and not '[' and not ']' and not '^' and not '_')
                _escape.Clear();
            return;
        }
        if (_escape[1] == '[')
        {
            if (c is >= '@' and <= '~')
            {
                // The parameter text lies between ESC [ and the final byte: for ESC [ 2 K the
                // buffer holds 4 characters and ToString(2, 1) yields 2.
                ApplyCsi(_escape.ToString(2, _escape.Length - 3), c);
                _escape.Clear();
            }
            else if (_escape.Length > 64)
            {
                _escape.Clear();
            }
            return;
        }
        // String sequences such as OSC titles end at BEL or at ESC followed by backslash; past
        // 4096 characters they are discarded.
        if (c == '\a' || (c == '\\' && _escape[^2] == '\u001b') || _escape.Length > 4096)
            _escape.Clear();
    }

    private void ApplyCsi(string parameter, char command)
    {
        // Empty, zero, negative or multi-part parameters such as 1;2 all count as 1. Commands
        // other than A, B, G and K, colors included, are swallowed.
        var count = int.TryParse(parameter, out var value) ? Math.Max(1, value) : 1;
        switch (command)
        {
            case 'A':
                _row = Math.Max(0, _row - Math.Min(count, _rows.Count));
                break;
            case 'B':
                // Capping count at the row count keeps _row + count from overflowing on huge
                // parameters.
                _row = Math.Min(_rows.Count - 1, _row + Math.Min(count, _rows.Count));
                break;
            case 'G':
                // The parameter is 1-based, so ESC [ 1 G returns to column 0.
                _column = Math.Clamp(count - 1, 0, Math.Max(0, _maximumLength));
                break;
            case 'K':
                var row = _rows[_row];
                var before = row.Length;
                // Parameter 2 empties the row, 1 blanks from the start through the cursor without
                // changing the length, and anything else cuts the row at the cursor.
                if (parameter == "2") row.Clear();
                else if (parameter == "1")
                    for (var i = 0; i < Math.Min(row.Length, _column + 1); i++) row[i] = ' ';
                else if (_column < row.Length) row.Length = _column;
                _length += row.Length - before;
                break;
        }
    }

    private void Trim()
    {
        if (_length <= _maximumLength)
            return;
        // Cutting to three quarters leaves headroom: a 2,000,000 limit trims to 1,500,000, so the
        // next few chunks do not trigger another trim.
        var target = Math.Max(0, _maximumLength * 3 / 4);
        var removedRows = 0;
        // Each dropped leading row costs its length plus one separator; at least one row always
        // remains.
        while (_length > target && removedRows < _rows.Count - 1)
            _length -= _rows[removedRows++].Length + 1;
        if (removedRows > 0)
        {
            var cursorOffScreen = _row < removedRows;
            _rows.RemoveRange(0, removedRows);
            _row = Math.Max(0, _row - removedRows);
            if (cursorOffScreen)
                _column = Math.Min(_column, _rows[0].Length);
        }
        // Still being over target means only one row is left, so the excess is cut from its front
        // and the column shifts left by the same amount.
        if (_length > target)
        {
            var excess = _length - target;
            _rows[0].Remove(0, excess);
            _length -= excess;
            if (_row == 0)
                _column = Math.Max(0, _column - excess);
        }
    }
}
