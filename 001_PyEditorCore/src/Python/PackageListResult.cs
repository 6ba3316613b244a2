using System.Text.Json.Serialization;

namespace PyEditor.Core.Python;

/// <summary>
/// Packages may still be listed when OutdatedError is set; null means no error.
/// </summary>
public sealed record PackageListResult(
    IReadOnlyList<InstalledPackage> Packages,
    string? OutdatedError = null);
