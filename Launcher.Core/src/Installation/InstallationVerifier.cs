/*
 * Hashes every file the manifest lists below root and records missing or differing ones. It then
 * walks mods/ for files the manifest does not list, marking each as a tombstone still present or
 * as unmanaged. The result is Damaged when any difference was found.
 */
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Installation;

/// <summary>
/// Compares the files below a root with a manifest.
/// </summary>
public static class InstallationVerifier
{
    public static async Task<VerificationResult> VerifyAsync(string root, PackManifest manifest,
        IProgress<(int Completed, int Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var differences = new List<VerificationDifference>();
        var completed = 0;
        foreach (var file in manifest.Files)
        {
            // Each path goes through ResolveUnderRoot first, so a manifest path that escapes root
            // throws instead of being checked.
            var path = SafePaths.ResolveUnderRoot(root, file.RelativePath);
            if (!File.Exists(path))
            {
                differences.Add(new VerificationDifference(file.RelativePath, "Fehlt"));
            }
            else if (new FileInfo(path).Length != file.Size
                || !Hashing.FixedTimeEqualsHex(await Hashing.Sha256FileAsync(path, cancellationToken), file.Sha256))
            {
                differences.Add(new VerificationDifference(file.RelativePath, "Abweichend"));
            }
            // Progress counts listed files only; the mods/ scan is not reported.
            progress?.Report((++completed, manifest.Files.Count));
        }

        // Lookups ignore case, so mods/A.txt on disk matches a listed mods/a.txt.
        var listed = manifest.Files.Select(file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tombstones = (manifest.Patch?.Tombstones ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mods = Path.Combine(root, "mods");
        var present = Directory.Exists(mods)
            ? Directory.EnumerateFiles(mods, "*", SearchOption.AllDirectories).Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(root, path)))
            : [];
        // Unlisted files are sorted ordinally, giving a stable order after the listed ones, e.g.
        // mods/B before mods/a.
        foreach (var relative in present.Where(path => !listed.Contains(path)).Order(StringComparer.Ordinal))
            differences.Add(new VerificationDifference(relative, tombstones.Contains(relative) ? "Entfernen" : "Nicht verwaltet"));

        return new VerificationResult(differences.Count == 0 ? InstallationHealth.Complete : InstallationHealth.Damaged, differences);
    }
}
