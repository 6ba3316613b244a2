using System.Text;
using System.Text.RegularExpressions;
using static PyEditor.Core.Localization.AppText;

namespace PyEditor.Core.Text;

public sealed record DecodedTextFile(string Text, string EncodingName, bool IsEditable);

public static class TextFileCodec
{
    // Strict UTF-8 without a BOM; invalid bytes throw instead of being replaced.
    static readonly UTF8Encoding Utf8 = new(false, true);
    public static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    public static DecodedTextFile Decode(byte[] data, string extension)
    {
        // .NET does not automatically include legacy encodings in the new encoding registry.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var pythonFile = extension.Equals(".py", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".pyw", StringComparison.OrdinalIgnoreCase);
        var offset = 0;
        Encoding? encoding = null;
        string? encodingName = null;
        // Longer UTF-32/UTF-16 prefixes are checked first; UTF-32 LE begins like UTF-16 LE.
        if (data.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 }))
        { encoding = new UTF32Encoding(false, false, true); offset = 4; encodingName = "UTF-32 LE"; }
        else if (data.AsSpan().StartsWith(new byte[] { 0, 0, 0xFE, 0xFF }))
        { encoding = new UTF32Encoding(true, false, true); offset = 4; encodingName = "UTF-32 BE"; }
        else if (data.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
        { encoding = new UnicodeEncoding(false, false, true); offset = 2; encodingName = "UTF-16 LE"; }
        else if (data.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
        { encoding = new UnicodeEncoding(true, false, true); offset = 2; encodingName = "UTF-16 BE"; }
        else if (data.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        { encoding = Utf8; offset = 3; encodingName = "UTF-8 BOM"; }

        try
        {
            if (encoding is not null)
            {
                // The BOM bytes are skipped so they never appear in the text.
                var text = encoding.GetString(data, offset, data.Length - offset);
                Validate(text);
                // Only UTF-8 decodes are editable, because saving always writes UTF-8; UTF-16 and
                // UTF-32 files stay read-only.
                return new DecodedTextFile(text, encodingName!, encoding == Utf8);
            }
            // Without a BOM a zero byte cannot occur in UTF-8 or single-byte text, so the file is
            // treated as binary.
            if (data.Contains((byte)0)) throw Binary();

            // PEP 263 requires a declaration in the first or second line.
            var lines = Normalize(Encoding.Latin1.GetString(data)).Split('\n').Take(2);
            var header = string.Join('\n', lines);
            var coding = pythonFile
                ? Regex.Match(header, @"(?m)^[ \t\f]*#.*?coding[:=][ \t]*([-\w.]+)").Groups[1].Value.ToLowerInvariant().Replace('_', '-')
                : "";
            var legacy = coding is "latin-1" or "latin1" or "cp1252" or "iso-8859-1" or "iso8859-1" or "iso-latin-1" or "windows-1252";
            // A declared legacy encoding skips the UTF-8 attempt, since Latin-1 bytes can also be
            // valid UTF-8.
            if (!legacy)
            {
                // Modern tools commonly save UTF-8 without a BOM.
                try
                {
                    var utf8 = Utf8.GetString(data);
                    Validate(utf8);
                    return new DecodedTextFile(utf8, "UTF-8", true);
                }
                catch (DecoderFallbackException) { }
            }

            // A Python file whose declared and actual legacy encoding cannot be verified must not be
            // loaded into an editable view and later saved as if the wrong encoding had been true.
            if (pythonFile && coding is not ("latin-1" or "latin1" or "cp1252" or "iso-8859-1" or "iso8859-1" or "iso-latin-1" or "windows-1252"))
                throw Binary();
            // A #-coding:cp1252 declaration means Windows-1252, not plain ISO-8859-1.
            var windows = !pythonFile || coding is "cp1252" or "windows-1252";
            var textForDisplay = (windows ? Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                : Encoding.Latin1).GetString(data);
            Validate(textForDisplay);
            // Legacy decodes are never editable, so EncodeForSaving refuses them instead of
            // writing UTF-8 over them.
            return new DecodedTextFile(textForDisplay, windows ? "Windows-1252" : "ISO-8859-1", false);
        }
        catch (DecoderFallbackException) { throw Binary(); }
    }
    // Binary-looking controls must not be displayed as if their bytes were an ordinary text file.
    static void Validate(string text)
    {
        // Tab, LF and CR are the only control characters allowed; a BOM-less UTF-16 file shows
        // many NULs and fails here.
        if (text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            throw Binary();
    }
    private static IOException Binary() => new(T("Not a text file. PyEditor keeps it read-only to preserve its bytes."));

    // Save the original encoding when the text is unchanged. Unknown encodings never get a guessed rewrite.
    public static byte[] EncodeForSaving(string edited, byte[] original, string extension = ".txt")
    {
        var metadata = Decode(original, extension);
        if (!metadata.IsEditable)
            throw new IOException(T("This preview preserves the original file. Saving cannot convert its encoding."));
        edited = Normalize(edited);
        // A copy of the original is returned, so untouched files keep their exact bytes and line
        // endings.
        if (edited == Normalize(metadata.Text)) return original.ToArray();

        // Each line break is recorded in order; for "a\r\nb\nc" matches is ["\r\n", "\n"] and the
        // default is "\r\n".
        var matches = Regex.Matches(metadata.Text, @"\r\n|\r|\n").Select(m => m.Value).ToArray();
        var originalLineEnding = matches.FirstOrDefault() ?? "\n";
        // Update existing lines in place so formatting, comments and unrelated lines are not rewritten.
        var builder = new StringBuilder();
        var lines = edited.Split('\n');
        foreach (var line in LineDiff.Compute(Normalize(metadata.Text), edited))
            if (line.Kind != DiffLineKind.Removed)
            {
                builder.Append(line.Text);
                // The last edited line gets no break, so a file ending without a newline keeps
                // that.
                if (line.NewLine is { } n && n < lines.Length)
                    builder.Append(line.Kind == DiffLineKind.Context && line.OldLine is { } o && o <= matches.Length
                        ? matches[o - 1] : originalLineEnding);
            }
        var body = Utf8.GetBytes(builder.ToString());
        // A UTF-8 BOM is written back only when the original had one.
        return original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })
            ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(body).ToArray() : body;
    }

    public static bool RequiresPythonEncodingDeclaration(byte[] data, bool isPython)
    {
        if (!isPython) return false;
        // Valid UTF-8 needs no declaration; only non-UTF-8 Python bytes require one.
        try { Utf8.GetString(data); return false; }
        catch (DecoderFallbackException) { }
        // The declaration must be a comment in the first or second line.
        var header = string.Join('\n', Normalize(Encoding.Latin1.GetString(data)).Split('\n').Take(2));
        return !Regex.IsMatch(header, @"(?m)^[ \t\f]*#.*?coding[:=][ \t]*[-\w.]+");
    }

    public static void RequireWritable(string path)
    {
        if (!File.Exists(path)) return;
        var attributes = File.GetAttributes(path);
        // Only the ReadOnly attribute is checked; a missing file passes so that new files can be
        // created.
        if ((attributes & FileAttributes.ReadOnly) != 0)
            throw new UnauthorizedAccessException(F($"“{Path.GetFileName(path)}” is read-only. Make it writable in File Explorer before saving or replacing text."));
    }
}
