namespace Launcher.Core.IO;

public static class SafePaths
{
    /// <summary>
    /// The full path of a relative path below root; a path that leaves root is refused.
    /// </summary>
    public static string ResolveUnderRoot(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Pfad liegt außerhalb des erlaubten Verzeichnisses: " + relative);
        return full;
    }

    /// <summary>
    /// The path with '/' separators; empty, ".", ".." and rooted parts are refused, case is kept.
    /// For example "mods\a\b.txt" gives "mods/a/b.txt".
    /// </summary>
    public static string CanonicalRelative(string path)
    {
        var parts = path.Replace('\\', '/').Split('/');
        if (Path.IsPathRooted(path) || parts.Any(part => part is "" or "." or ".." || part.Contains(':')))
            throw new InvalidDataException("Ungültiger relativer Pfad: " + path);
        return string.Join('/', parts);
    }
}
