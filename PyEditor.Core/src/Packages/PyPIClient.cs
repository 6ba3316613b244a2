using System.Net;
using System.Text.Json;

namespace PyEditor.Core.Packages;

/// <summary>A project's latest release as PyPI describes it; RequiresPython is null when the release declares none.</summary>
public sealed record PyPIRelease(string Name, string Version, string Summary, string? RequiresPython);

/// <summary>Looks packages up through PyPI's JSON API (<c>/pypi/&lt;name&gt;/json</c>).</summary>
/// <param name="baseAddress">The index host; another address points the lookups at a mirror or a local stand-in.</param>
public sealed class PyPIClient(string baseAddress = "https://pypi.org/")
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly Uri _baseAddress = new(baseAddress.EndsWith('/') ? baseAddress : baseAddress + "/");

    /// <summary>Null when the index has no such project; other failures throw HttpRequestException.</summary>
    public async Task<PyPIRelease?> LookupAsync(string name)
    {
        using var response = await Http.GetAsync(new Uri(_baseAddress, "pypi/" + Uri.EscapeDataString(name) + "/json"));
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        var info = json.RootElement.GetProperty("info");
        string? text(string property) => info.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // PyPI gives an empty string, not null, for a release that declares no Python requirement.
        return new PyPIRelease(text("name") ?? name, text("version") ?? "", text("summary") ?? "",
            string.IsNullOrWhiteSpace(text("requires_python")) ? null : text("requires_python"));
    }
}
