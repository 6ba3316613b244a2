namespace PyEditor.Core.Projects;

/// <summary>The order of open tabs, which the project state keeps as its list of open files.</summary>
public static class OpenFileOrder
{
    /// <summary>
    /// Moves path to destination in place. False, with the list unchanged, when the path is not in
    /// the list or the destination is outside it, so the caller moves its tabs only on success.
    /// </summary>
    public static bool Move(List<string> paths, string path, int destination)
    {
        var index = paths.FindIndex(p => ProjectPaths.PathsEqual(p, path));
        if (index < 0 || destination < 0 || destination >= paths.Count) return false;
        var item = paths[index];
        paths.RemoveAt(index);
        paths.Insert(destination, item);
        return true;
    }
}
