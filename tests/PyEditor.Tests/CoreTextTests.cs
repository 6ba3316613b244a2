/*
 * Exercises text helpers from the core library with fixed inputs: line diffs, encoding-preserving
 * saves, command-line quoting, run configuration name rules, window placement across screens and
 * UI language resolution. Each test builds its input in memory and asserts the exact outputs.
 */
using System.Text;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;
using PyEditor.Core.Text;

namespace PyEditor.Tests;

public sealed class CoreTextTests
{
    [Fact]
    public void LineDiffMarksChangedLinesAndRendersUnifiedHunks()
    {
        // Only the middle line differs, so the old line shows as Removed before the new one as
        // Added, and the unchanged lines show as Context.
        var lines = LineDiff.Compute("a\nb\nc", "a\nx\nc");
        Assert.Equal(
            [(DiffLineKind.Context, "a"), (DiffLineKind.Removed, "b"), (DiffLineKind.Added, "x"), (DiffLineKind.Context, "c")],
            lines.Select(l => (l.Kind, l.Text)));
        var unified = LineDiff.Unified("a\nb\nc", "a\nx\nc", "old.py", "new.py");
        Assert.Contains("-b", unified);
        Assert.Contains("+x", unified);
    }

    [Fact]
    public void SavingKeepsTheFilesEncodingAndLineEndings()
    {
        // A UTF-8 byte order mark followed by CRLF-separated lines; the saved bytes are expected
        // to keep both.
        var original = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("one\r\ntwo\r\nthree")).ToArray();
        var decoded = TextFileCodec.Decode(original, ".py");
        Assert.Equal("UTF-8 BOM", decoded.EncodingName);

        // The edited text uses LF and adds a line, yet every line ending is written as the
        // original CRLF and the BOM is written again.
        var saved = TextFileCodec.EncodeForSaving("one\nTWO\nthree\nfour", original, ".py");

        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, saved.Take(3));
        Assert.Equal("one\r\nTWO\r\nthree\r\nfour", Encoding.UTF8.GetString(saved, 3, saved.Length - 3));
        // Saving text equal to the decoded content gives back the original bytes exactly.
        Assert.Equal(original, TextFileCodec.EncodeForSaving("one\ntwo\nthree", original, ".py"));
    }

    [Fact]
    public void BinaryAndUtf16FilesStayReadOnly()
    {
        // Bytes with 0x00 and 0x01 and no BOM are refused with an IOException.
        Assert.Throws<IOException>(() => TextFileCodec.Decode([0x50, 0x00, 0x01], ".txt"));
        // A UTF-16 little-endian BOM still decodes, but the result is not editable and encoding it
        // for saving throws.
        var utf16 = TextFileCodec.Decode([0xFF, 0xFE, (byte)'h', 0, (byte)'i', 0], ".txt");
        Assert.False(utf16.IsEditable);
        Assert.Throws<IOException>(() => TextFileCodec.EncodeForSaving("hi", [0xFF, 0xFE, (byte)'h', 0, (byte)'i', 0]));
    }

    [Fact]
    public void CommandLinesSplitAndQuoteRoundTrip()
    {
        // Covers a space, an embedded quote, a trailing backslash and an empty argument, the cases
        // where quoting matters for Split to return each one unchanged.
        string[] arguments = ["plain", "with space", "quote\"inside", @"C:\dir\", ""];
        var line = string.Join(" ", arguments.Select(ArgumentText.Quote));
        Assert.Equal(arguments, ArgumentText.Split(line));
    }

    [Fact]
    public void RunConfigurationNamesMustBeUniqueAndPresent()
    {
        RunConfiguration Named(string name) => new() { Id = name + "-id", Name = name };
        // A null result means valid: "Run" and "run" may coexist, but "Run" beside "Run " and a
        // whitespace-only name are both reported.
        Assert.Null(RunConfiguration.ValidateNames([RunConfiguration.CurrentEditor, Named("Run"), Named("run")]));
        Assert.NotNull(RunConfiguration.ValidateNames([Named("Run"), Named("Run ")]));
        Assert.NotNull(RunConfiguration.ValidateNames([Named(" ")]));
        // With "Run" and "Run 2" taken, the first free suffix is 3.
        Assert.Equal("Run 3", RunConfiguration.UniqueName("Run", [Named("Run"), Named("Run 2")]));
        Assert.False(RunConfiguration.IsValidModuleName("1pkg.mod"));
    }

    [Fact]
    public void WindowPlacementKeepsAVisiblePositionAndCentresALostOne()
    {
        // Two screens side by side; the second starts at x = 1920 and is 1280 by 1024.
        WindowRectangle[] screens = [new(0, 0, 1920, 1080), new(1920, 0, 1280, 1024)];
        // A window lying wholly on the second screen keeps its position.
        Assert.Equal(new WindowRectangle(2000, 100, 1000, 800), WindowPlacement.Resolve(1000, 800, 2000, 100, screens));
        // At (3000, 900) the 1000x800 window overhangs the second screen, so it is pulled just
        // inside it: x = 3200 − 1000 = 2200 and y = 1024 − 800 = 224.
        Assert.Equal(new WindowRectangle(2200, 224, 1000, 800), WindowPlacement.Resolve(1000, 800, 3000, 900, screens));
        // A position on no screen is centred on the first: (1920 − 1000) / 2 = 460 and (1080 −
        // 800) / 2 = 140.
        Assert.Equal(new WindowRectangle(460, 140, 1000, 800), WindowPlacement.Resolve(1000, 800, -5000, 0, screens));
    }

    [Fact]
    public void EveryListedLanguageResolvesAndHasACatalog()
    {
        // Regional tags map to a listed language (zh-TW to zh-Hant, pt-PT to pt-BR), "system"
        // resolves the second argument (de-AT to de), and an unknown tag falls back to en.
        Assert.Equal("zh-Hant", AppText.ResolveLanguage("zh-TW"));
        Assert.Equal("pt-BR", AppText.ResolveLanguage("pt-PT"));
        Assert.Equal("de", AppText.ResolveLanguage("system", "de-AT"));
        Assert.Equal("en", AppText.ResolveLanguage("xx"));
        // Each listed tag must be accepted by T and must give "Save" for that key.
        foreach (var language in AppText.Languages)
            Assert.Equal("Save", AppText.T("Save", language.Tag));
    }
}
