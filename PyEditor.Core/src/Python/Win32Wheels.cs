using PyEditor.Core.Localization;

namespace PyEditor.Core.Python;

/// <summary>
/// Packages that publish no wheels for 32-bit Windows: pip would try to compile them from source,
/// which fails on a machine without a C toolchain, so they are refused up front for a win32 Python.
/// </summary>
public static class Win32Wheels
{
    /// <summary>Normalised (PEP 503) names.</summary>
    static readonly HashSet<string> Unavailable = ["pandas", "scipy", "scikit-learn", "pyarrow", "polars", "torch", "tensorflow"];

    public static string Explanation => AppText.T("no wheel is published for 32-bit Windows. Use a 64-bit Python for this project.");

    /// <summary>
    /// True for a 32-bit x86 Windows executable, read from its PE header (machine type 0x14C), so
    /// nothing is started. A venv's python.exe is a launcher built for its base Python's platform.
    /// </summary>
    public static bool IsWin32Interpreter(string python)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(python));
            // "MZ", then the PE header offset at 0x3C, then "PE\0\0" and the machine type.
            if (reader.ReadUInt16() != 0x5A4D) return false;
            reader.BaseStream.Position = 0x3C;
            reader.BaseStream.Position = reader.ReadUInt32();
            return reader.ReadUInt32() == 0x00004550 && reader.ReadUInt16() == 0x014C;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>The requirements, as given, whose package has no win32 wheel.</summary>
    public static IReadOnlyList<string> UnavailableIn(IEnumerable<string> requirements) =>
        [.. requirements.Where(requirement => Unavailable.Contains(ProjectDependencies.NormalizedName(requirement)))];
}
