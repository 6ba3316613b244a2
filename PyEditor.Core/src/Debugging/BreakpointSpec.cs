using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PyEditor.Core.Debugging;

/// <summary>
/// A rich breakpoint model: line, enabled state, and an optional condition.
/// JSON persistence uses <see cref="BreakpointSpecConverter"/>, which reads the
/// legacy format (bare number: <c>180</c>) as well as the current one
/// (<c>{ "line": 180, "enabled": true, "condition": "x &gt; 3" }</c>).
/// </summary>
[JsonConverter(typeof(BreakpointSpecConverter))]
public sealed record BreakpointSpec(int Line, bool Enabled = true, string? Condition = null)
{
    /// <summary>Returns a copy with the condition set (trimmed; blank → null).</summary>
    public BreakpointSpec WithCondition(string? condition) =>
        this with { Condition = string.IsNullOrWhiteSpace(condition) ? null : condition.Trim() };
}

/// <summary>
/// Serializes <see cref="BreakpointSpec"/> as an object but accepts both the legacy
/// bare-int form and the current object form when reading.
/// </summary>
public sealed class BreakpointSpecConverter : JsonConverter<BreakpointSpec>
{
    public override BreakpointSpec Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // A non-integer number such as 3.5 makes GetInt32 throw FormatException.
        if (reader.TokenType == JsonTokenType.Number) // legacy: just an int
            return new BreakpointSpec(reader.GetInt32());

        // ParseValue consumes the whole value, leaving the reader where the converter contract
        // expects it once Read returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // A missing "line" throws KeyNotFoundException. There is no default line.
        var line = root.GetProperty("line").GetInt32();
        // A missing "enabled" means on, matching the record default. If present, it must be a JSON
        // boolean or GetBoolean throws.
        var enabled = !root.TryGetProperty("enabled", out var enabledEl) || enabledEl.GetBoolean();
        // An explicit JSON null also yields null. Unlike WithCondition, the text is not trimmed
        // and blank strings are kept.
        var condition = root.TryGetProperty("condition", out var condEl) ? condEl.GetString() : null;
        return new BreakpointSpec(line, enabled, condition);
    }

    public override void Write(Utf8JsonWriter writer, BreakpointSpec value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("line", value.Line);
        writer.WriteBoolean("enabled", value.Enabled);
        // A null condition is left out, and Read maps the absent property back to null.
        if (value.Condition != null)
            writer.WriteString("condition", value.Condition);
        writer.WriteEndObject();
    }
}
