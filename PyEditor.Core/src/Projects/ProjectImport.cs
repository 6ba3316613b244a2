/*
 * Copies a file or folder into a folder inside the project without moving the original. The whole
 * copy is first built under a hidden temporary name in the destination folder, then moved to the
 * first free name. The project root, the destination and the source are all checked before any
 * copying starts. CopyDirectory recreates symbolic links as links instead of following them. The
 * finally block deletes the temporary item whenever it was not moved, so a failed import leaves no
 * partial output.
 */
using PyEditor.Core.Git;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

/// <summary>Creates directly imported files or folders without partial output.</summary>
public static class ProjectImport
{
    /// <summary>Copies a source into a collision-free destination, never moving the original item.</summary>
    public static string Copy(string source, string parent, string projectRoot)
    {
        if (!Directory.Exists(projectRoot)) throw new DirectoryNotFoundException(ProjectLocation.MissingMessage);
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("The import destination no longer exists.");
        // Both paths are compared in canonical form, so the destination may be the project root
        // itself or any folder below it.
        var parentPath = GitPaths.CanonicalPath(parent); var projectPath = GitPaths.CanonicalPath(projectRoot);
        if (!ProjectPaths.PathsEqual(parentPath, projectPath) && !ProjectPaths.IsInside(parentPath, projectPath))
            throw new IOException("Choose an import destination inside the project.");

        source = ProjectPaths.Normalize(source);
        var isDirectory = Directory.Exists(source);
        if (!isDirectory && !File.Exists(source)) throw new FileNotFoundException("The item to import no longer exists.", source);
        if (isDirectory)
        {
            var sourcePath = GitPaths.CanonicalPath(source);
            // A destination equal to or inside the source folder is rejected, because the copy
            // would otherwise recurse into its own output.
            if (ProjectPaths.PathsEqual(parentPath, sourcePath) || ProjectPaths.IsInside(parentPath, sourcePath))
                throw new IOException(AppText.T("A folder cannot be imported inside itself."));
        }
        // The temporary item sits in the destination folder so the later move stays within one
        // folder, and the GUID keeps it from colliding with existing names.
        var temporary = Path.Combine(parent, ".pyeditor-import-" + Guid.NewGuid().ToString("N"));
        try
        {
            if (isDirectory) CopyDirectory(source, temporary);
            else File.Copy(source, temporary);

            var originalName = Path.GetFileName(source);
            var extension = isDirectory ? "" : Path.GetExtension(originalName);
            var stem = isDirectory ? originalName : Path.GetFileNameWithoutExtension(originalName);
            for (var suffix = 1; ; suffix++)
            {
                // For example, "a.py" becomes "a 2.py", then "a 3.py", and a folder "lib" becomes
                // "lib 2".
                var name = suffix == 1 ? originalName : $"{stem} {suffix}{extension}";
                var destination = Path.Combine(parent, name);
                if (File.Exists(destination) || Directory.Exists(destination)) continue;
                // If the move fails because another item took the name in the meantime, the loop
                // retries with the next suffix, while any other IOException propagates.
                try
                {
                    // The move is the observable atomic promotion; no destination is created early.
                    if (isDirectory) Directory.Move(temporary, destination);
                    else File.Move(temporary, destination);
                    return destination;
                }
                catch (IOException) when (File.Exists(destination) || Directory.Exists(destination)) { }
            }
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only deletes
            // leftovers from a failed copy or move.
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
            else if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var child in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            var childDestination = Path.Combine(destination, child.Name);
            // A non-null LinkTarget marks a symbolic link, which is recreated with the same target
            // text, so linked content is not copied.
            var target = child.LinkTarget;
            if (target != null)
            {
                if (child is DirectoryInfo) Directory.CreateSymbolicLink(childDestination, target);
                else File.CreateSymbolicLink(childDestination, target);
            }
            else if (child is DirectoryInfo)
            {
                CopyDirectory(child.FullName, childDestination);
            }
            else File.Copy(child.FullName, childDestination);
        }
    }
}
