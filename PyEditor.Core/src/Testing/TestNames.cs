using System.Globalization;
using System.Text.RegularExpressions;

namespace PyEditor.Core.Testing;

public static class TestNames
{
    public static string DisplayName(string raw) => Regex.Replace(raw,
        @"\\\\|\\(?:x[0-9A-Fa-f]{2}|u[0-9A-Fa-f]{4}|U[0-9A-Fa-f]{8})",
        match =>
        {
            if (match.Value.Length == 2) return match.Value;
            // Surrogates and values above 0x10FFFF stay as written, because ConvertFromUtf32
            // rejects them.
            return uint.TryParse(match.Value.AsSpan(2), NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out var code) &&
                   code <= 0x10FFFF && code is < 0xD800 or > 0xDFFF
                ? char.ConvertFromUtf32((int)code)
                : match.Value;
        });
}
