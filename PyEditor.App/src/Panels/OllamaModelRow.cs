/*
 * Wraps an Ollama model and its install flag for a list row, choosing a glyph from the flag.
 */
using PyEditor.Core.Assistant;

namespace PyEditor.App.Panels;

/// <summary>One model listed by an Ollama server plus its installation state.</summary>
public sealed record OllamaModelRow(OllamaModel Model, bool Installed)
{
    public override string ToString() => $"{Name}, {Detail}";

    public string Name => Model.Name;

    /// <summary>
    /// Null or empty parts are dropped, so a model with only a size shows just that text with no
    /// separators.
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        Model.SizeText,
        Model.Details?.ParameterSize,
        Model.Details?.QuantizationLevel,
        Model.Details?.Family,
    }.Where(static s => !string.IsNullOrEmpty(s)));

    public string Glyph => Installed ? "\uE950" : "\uE896";
}
