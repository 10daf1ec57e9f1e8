namespace Launcher.Core.IO;

/// <summary>
/// Refuses symbolic links and junctions, which could redirect writes outside the launcher's folders.
/// </summary>
public static class FileSystemSafety
{
    /// <summary>The directory itself and everything below it.</summary>
    public static void RejectReparsePoints(string directory)
    {
        if (!Directory.Exists(directory)) return;
        RejectIfReparsePoint(new DirectoryInfo(directory));
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
            RejectIfReparsePoint(entry);
    }

    /// <summary>Each existing component from root down to target.</summary>
    public static void RejectReparsePointsOnPath(string root, string target)
    {
        var current = Path.GetFullPath(root);
        RejectIfPresent(current);
        foreach (var part in Path.GetRelativePath(current, Path.GetFullPath(target)).Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            RejectIfPresent(current);
        }
    }

    private static void RejectIfPresent(string path)
    {
        if (File.Exists(path) || Directory.Exists(path)) RejectIfReparsePoint(new FileInfo(path));
    }

    private static void RejectIfReparsePoint(FileSystemInfo entry)
    {
        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry.LinkTarget is not null)
            throw new InvalidDataException("Verknüpfung oder Reparse-Point ist nicht erlaubt: " + entry.FullName);
    }
}
