using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PyEditor.Core.Projects;

namespace PyEditor.Core.History;

/// <summary>
/// Keeps the text a save replaced, so an overwritten version can be compared and restored later.
/// Each project has a folder named by a hash of its root; below it, every file's history lives in a
/// folder at the file's own relative path. Moving or renaming a file or a whole folder is then one
/// folder move in the store. Each snapshot is a UTF-8 file named "&lt;UTC ticks&gt;-&lt;SHA-256&gt;.snapshot",
/// so the listing needs no index that could disagree with the files.
/// </summary>
public sealed class LocalHistoryStore(string folder)
{
    private const string Extension = ".snapshot";

    /// <summary>Larger texts are not recorded (2 MB), so a big data file saved often cannot fill the disk.</summary>
    public int MaximumSnapshotBytes => 2 * 1024 * 1024;

    /// <summary>Stores <paramref name="previousText"/> as the newest snapshot of <paramref name="path"/>; text over the limit is skipped.</summary>
    public void Record(string previousText, string path, string root)
    {
        var bytes = Encoding.UTF8.GetBytes(previousText);
        if (bytes.Length > MaximumSnapshotBytes)
            return;
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var directory = Directory.CreateDirectory(FolderOf(path, root)).FullName;
        // Ticks are zero-padded so names sort in time order.
        var name = DateTimeOffset.UtcNow.UtcTicks.ToString("D19", CultureInfo.InvariantCulture) + "-" + hash + Extension;
        File.WriteAllBytes(Path.Combine(directory, name), bytes);
    }

    /// <summary>Newest first, as the history dialog lists them.</summary>
    public IReadOnlyList<LocalHistorySnapshot> Snapshots(string path, string root)
    {
        var directory = FolderOf(path, root);
        if (!Directory.Exists(directory))
            return [];
        return Directory.EnumerateFiles(directory, "*" + Extension)
            .Select(file => Path.GetFileNameWithoutExtension(file).Split('-'))
            .Where(parts => parts.Length == 2 && long.TryParse(parts[0], CultureInfo.InvariantCulture, out _))
            .Select(parts => new LocalHistorySnapshot(parts[1], new DateTimeOffset(long.Parse(parts[0], CultureInfo.InvariantCulture), TimeSpan.Zero)))
            .OrderByDescending(snapshot => snapshot.SavedAt)
            .ToList();
    }

    /// <summary>The text of one snapshot of <paramref name="path"/>; a hash the file has no snapshot of throws FileNotFoundException.</summary>
    public string Content(string hash, string path, string root)
    {
        var directory = FolderOf(path, root);
        var file = Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*-" + hash + Extension).FirstOrDefault() : null;
        return File.ReadAllText(file ?? throw new FileNotFoundException(Localization.AppText.T("This version is no longer in Local History."), hash), Encoding.UTF8);
    }

    /// <summary>
    /// Lets the history follow a file or folder that moved from <paramref name="source"/> to
    /// <paramref name="destination"/>. Snapshots already at the destination, from a file that used
    /// to have that name, are kept alongside.
    /// </summary>
    public void MoveHistory(string source, string destination, string root)
    {
        var from = FolderOf(source, root);
        var to = FolderOf(destination, root);
        if (!Directory.Exists(from))
            return;
        // A change of letter case only is a rename of the same folder on Windows.
        if (ProjectPaths.PathsEqual(from, to))
        {
            if (from != to)
                Directory.Move(from, to);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (!Directory.Exists(to))
        {
            Directory.Move(from, to);
            return;
        }
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(file, target, overwrite: true);
        }
        Directory.Delete(from, recursive: true);
    }

    /// <summary>
    /// The project's folder is named by a hash of its normalized root (upper-cased where paths
    /// ignore case), because a root path cannot itself be a folder name. A file outside the project
    /// is kept under a hash of its full path.
    /// </summary>
    private string FolderOf(string path, string root)
    {
        var project = Path.Combine(folder, Hash(ProjectPaths.Normalize(root)));
        var relative = ProjectPaths.Relative(path, root);
        return relative is null or "." or ""
            ? Path.Combine(project, "outside", Hash(ProjectPaths.Normalize(path)))
            : Path.Combine(project, relative);
    }

    private static string Hash(string path)
    {
        var key = OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
    }
}
