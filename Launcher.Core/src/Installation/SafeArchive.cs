/*
 * Opens the zip and refuses it up front when it has too many entries, then walks the entries in
 * order. Each name is made canonical, resolved under the destination and checked against the names
 * seen so far before anything is written. Directory entries only create folders. File entries are
 * copied in 128 KiB chunks while one running total across all entries is held against the byte
 * limit.
 */
using System.IO.Compression;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Installation;

/// <summary>
/// Extracts a zip without trusting it: every entry stays inside the destination, appears once,
/// and the entry count and expanded bytes stay within the given limits.
/// </summary>
public static class SafeArchive
{
    public static async Task ExtractAsync(string zipPath, string destination, long maximumExpandedBytes, int maximumEntries,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > maximumEntries)
            throw new InvalidDataException($"Archiv enthält mehr als {maximumEntries} Einträge.");
        Directory.CreateDirectory(destination);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        var done = 0;
        progress?.Report(new OperationProgress("Archiv wird entpackt", 0, archive.Entries.Count, OperationProgressUnit.Files));
        foreach (var entry in archive.Entries)
        {
            var isDirectory = entry.FullName.EndsWith('/');
            var relative = SafePaths.CanonicalRelative(isDirectory ? entry.FullName.TrimEnd('/') : entry.FullName);
            var target = SafePaths.ResolveUnderRoot(destination, relative);
            // The duplicate check ignores case; it runs after ResolveUnderRoot, so an escaping
            // name fails there first.
            if (!seen.Add(relative)) throw new InvalidDataException("Archiv enthält einen Pfad doppelt: " + relative);
            if (isDirectory)
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var input = entry.Open();
                // CreateNew makes extraction fail when the target already exists, so files already
                // in the destination are never overwritten.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // The bytes are counted as they are written; the sizes in the zip's directory
                // could understate them.
                var buffer = new byte[128 * 1024];
                for (int read; (read = await input.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    expanded += read;
                    // The limit is checked before the chunk is written, so at most
                    // maximumExpandedBytes reach disk; with a limit of 100, the read that brings
                    // the total to 101 stops extraction.
                    if (expanded > maximumExpandedBytes)
                        throw new InvalidDataException($"Archiv entpackt mehr als {maximumExpandedBytes} Bytes.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            progress?.Report(new OperationProgress("Archiv wird entpackt", ++done, archive.Entries.Count, OperationProgressUnit.Files));
        }
    }
}
