/*
 * Immutable record of three preview style strings, compared by value.
 */
namespace PyEditor.Core.Editor;

public sealed record PreviewPalette(string Background, string Accent, string Gold);
