/*
 * Translates UI strings by looking up source text in per-language JSON catalogs embedded in the
 * assembly, which are loaded on first use and cached by tag. ResolveLanguage maps a preference or
 * system culture name onto a supported tag, and Configure stores that tag as the process-wide
 * current language. T, C and F use the current language when no language is passed. A lookup falls
 * back from the chosen catalog to English, then to the source text itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace PyEditor.Core.Localization;

public sealed record AppLanguage(
    string Tag,
    string NativeName);

public static class AppText
{
    /// <summary>
    /// Parsed catalogs keyed by the tag given to Catalog; under contention GetOrAdd may run the
    /// loader more than once, but only one result is kept per key.
    /// </summary>
    private static readonly ConcurrentDictionary<
            string,
            IReadOnlyDictionary<string, string>>
        Catalogs = new();
    /// <summary>
    /// Accessed only through Volatile, so threads calling T see the latest value written by
    /// Configure.
    /// </summary>
    private static string _language = "en";

    public static string Language => Volatile.Read(in _language);
    /// <summary>
    /// Only Arabic is treated as right-to-left.
    /// </summary>
    public static bool IsRightToLeft => Language == "ar";

    public static IReadOnlyList<AppLanguage> Languages { get; } =
    [
        new("en", "English"),
        new("ar", "العربية"),
        new("de", "Deutsch"),
        new("es", "Español"),
        new("fr", "Français"),
        new("hi", "हिन्दी"),
        new("it", "Italiano"),
        new("ja", "日本語"),
        new("ko", "한국어"),
        new("nl", "Nederlands"),
        new("pt-BR", "Português (Brasil)"),
        new("tr", "Türkçe"),
        new("zh-Hans", "简体中文"),
        new("zh-Hant", "繁體中文"),
    ];

    public static string ResolveLanguage(
        string? preference,
        string? systemLanguage = null)
    {
        // A null, blank or "system" preference means follow the given system language, or the
        // current UI culture if none is given.
        if (string.IsNullOrWhiteSpace(preference) ||
            preference == "system")
        {
            systemLanguage ??= CultureInfo.CurrentUICulture.Name;
        }
        else systemLanguage = preference!;

        systemLanguage = systemLanguage.Trim().Replace('_', '-');
        // Chinese is split by script: "zh_HK" becomes "zh-HK", and because one part is "HK" it
        // maps to "zh-Hant", as does any tag containing "Hant"; every other "zh" tag maps to
        // "zh-Hans".
        if (systemLanguage.StartsWith(
                "zh",
                StringComparison.OrdinalIgnoreCase))
        {
            return systemLanguage.Contains(
                        "Hant",
                        StringComparison.OrdinalIgnoreCase) ||
                   systemLanguage.Split('-')
                        .Any(part => part.Equals("TW",
                                 StringComparison.OrdinalIgnoreCase) ||
                             part.Equals("HK",
                                 StringComparison.OrdinalIgnoreCase) ||
                             part.Equals("MO",
                                 StringComparison.OrdinalIgnoreCase))
                ? "zh-Hant"
                : "zh-Hans";
        }

        // Only the primary subtag is matched, so "fr_CA" becomes "fr". Any Portuguese tag maps to
        // "pt-BR", and unsupported languages fall back to "en".
        string prefix = systemLanguage.Split('-')[0];
        if (prefix.Equals("pt", StringComparison.OrdinalIgnoreCase))
            return "pt-BR";
        return Languages.FirstOrDefault(
                   language => language.Tag.Equals(
                       prefix,
                       StringComparison.OrdinalIgnoreCase))?.Tag ??
               "en";
    }

    public static void Configure(
        string? preference,
        string? systemLanguage = null) =>
        Volatile.Write(
            ref _language,
            ResolveLanguage(preference, systemLanguage));

    public static string T(
        string source,
        string? language = null)
    {
        // An explicit language is resolved first, so "de-AT" uses the "de" catalog.
        if (Catalog(language is null
                    ? Language
                    : ResolveLanguage(language)).TryGetValue(
                source,
                out string? translated))
        {
            return translated;
        }

        return Catalog("en").GetValueOrDefault(source, source);
    }

    /// <summary>
    /// Context-specific entries are keyed as context, U+0004, then source; if no such entry exists,
    /// the plain T translation for the current language is returned.
    /// </summary>
    public static string C(
        string source,
        string context) =>
            Catalog(Language).GetValueOrDefault(
                context + '\u0004' + source,
                T(source));

    /// <summary>
    /// The composite format string, such as "{0} files", is itself the catalog key, and its
    /// arguments are formatted with the culture of the resolved language.
    /// </summary>
    public static string F(
        FormattableString source,
        string? language = null)
    {
        string resolved = language is null
            ? Language
            : ResolveLanguage(language);
        return string.Format(
            CultureInfo.GetCultureInfo(resolved),
            T(source.Format, resolved),
            source.GetArguments());
    }

    /// <summary>
    /// Loads the tag exactly as given, with no resolution, and throws if no embedded resource
    /// exists for it or its JSON deserializes to null.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Catalog(
        string language) =>
        Catalogs.GetOrAdd(
            language,
            tag =>
            {
                using Stream stream =
                    typeof(AppText).Assembly.GetManifestResourceStream(
                        "PyEditor.Core.Localization.Strings." +
                        tag + ".json") ??
                    throw new InvalidOperationException(
                        "Missing application language catalog: " + tag);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(
                           stream) ??
                       throw new InvalidOperationException(
                           "Invalid application language catalog: " + tag);
            });
}
