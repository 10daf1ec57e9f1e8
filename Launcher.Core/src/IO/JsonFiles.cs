/*
 * Reads JSON documents with web defaults and enums as names, and turns a parse failure or a null
 * result into InvalidDataException. Writes go through a temporary file that is then moved over the
 * target. The ValidateKnownSchema overloads check state, manifest, channel and launcher-update
 * documents after parsing. They share helpers that require schema 1, a valid pack version,
 * canonical artifact paths with 64-hex-digit hashes, and unique canonical paths under mods/.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Launcher.Core.Contracts;

namespace Launcher.Core.IO;

/// <summary>
/// Reads and atomically writes the launcher's JSON documents, and checks the known schemas.
/// </summary>
public static class JsonFiles
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching on read; the
    /// converter writes and reads enum values by their names.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static T Read<T>(string path) =>
        Deserialize<T>(File.ReadAllBytes(path), path);

    public static async Task<T> ReadAsync<T>(string path, CancellationToken cancellationToken) =>
        Deserialize<T>(await File.ReadAllBytesAsync(path, cancellationToken), path);

    private static T Deserialize<T>(byte[] bytes, string path)
    {
        try
        {
            // A document consisting of the literal null deserializes to null and is refused as
            // empty.
            return JsonSerializer.Deserialize<T>(bytes, Options)
                ?? throw new InvalidDataException("JSON-Datei ist leer: " + Path.GetFileName(path));
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("JSON-Datei ist ungültig: " + Path.GetFileName(path), error);
        }
    }

    /// <summary>
    /// Writes a temporary file in the target's folder and then moves it over the target, so
    /// readers see either the old or the new document.
    /// </summary>
    public static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        var target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A fresh Guid per call keeps concurrent writers of the same target from sharing a
        // temporary file, and FileMode.CreateNew fails rather than reuse one.
        var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, value, Options, cancellationToken);
                await output.FlushAsync(cancellationToken);
                // Flushing to disk before the move keeps a crash from leaving the target renamed
                // onto bytes that never reached storage.
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary no longer exists; on any failure, including
            // cancellation, it is removed so no stray .tmp file remains.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static void ValidateKnownSchema(LauncherState state)
    {
        RequireSchema(state.SchemaVersion);
        if (state.InstalledPackVersion is not null) RequireVersion(state.InstalledPackVersion);
        RequireModPaths(state.ManagedPaths);
        if (state.LastChannelSequence < 0 || state.HighestLauncherBuild < 0)
            throw new InvalidDataException("Launcher-Zustand enthält negative Zähler.");
    }

    public static void ValidateKnownSchema(PackManifest manifest)
    {
        RequireSchema(manifest.SchemaVersion);
        RequireVersion(manifest.PackVersion);
        // A missing bootstrap gives a null path and size -1, which RequireArtifact refuses.
        RequireArtifact(manifest.Bootstrap?.Path, manifest.Bootstrap?.Size ?? -1, manifest.Bootstrap?.Sha256);
        // Manifest file paths are checked as mod paths, so each must lie under mods/ and no two
        // may differ only in case.
        RequireModPaths(manifest.Files.Select(file => file.RelativePath).ToArray());
        foreach (var file in manifest.Files) RequireArtifact(file.ObjectPath, file.Size, file.Sha256);
        if (manifest.Patch is { } patch)
        {
            RequireVersion(patch.FromPackVersion);
            RequireArtifact(patch.Path, patch.Size, patch.Sha256);
            RequireModPaths(patch.Tombstones);
        }
    }

    public static void ValidateKnownSchema(PackChannel channel)
    {
        RequireSchema(channel.SchemaVersion);
        RequireVersion(channel.PackVersion);
        if (channel.Sequence < 0) throw new InvalidDataException("Paketkanal enthält eine negative Sequenz.");
    }

    public static void ValidateKnownSchema(LauncherUpdateDocument document)
    {
        RequireSchema(document.SchemaVersion);
        if (document.BuildNumber < 1 || document.MinimumUpdaterBuild < 0)
            throw new InvalidDataException("Launcher-Update-Metadaten enthalten ungültige Buildnummern.");
        RequireArtifact(document.PackagePath, document.Size, document.Sha256);
    }

    private static void RequireSchema(int schemaVersion)
    {
        if (schemaVersion != 1) throw new InvalidDataException($"Unbekannte Schemaversion: {schemaVersion}.");
    }

    private static void RequireVersion(string? version)
    {
        if (!DocumentValidation.IsValidPackVersion(version)) throw new InvalidDataException($"Ungültige Packversion: {version}.");
    }

    /// <summary>
    /// A repository file: a canonical relative path, a non-negative size and a SHA-256 in hex.
    /// </summary>
    private static void RequireArtifact(string? path, long size, string? sha256)
    {
        // Comparing with the canonical form refuses backslashes, which CanonicalRelative turns
        // into '/'; empty, '.', '..', rooted or colon parts already throw inside it.
        if (string.IsNullOrEmpty(path) || !string.Equals(SafePaths.CanonicalRelative(path), path, StringComparison.Ordinal))
            throw new InvalidDataException($"Ungültiger Repository-Pfad: {path}.");
        // For example a hash of 63 characters, or one containing 'g', fails; upper- and lowercase
        // hex both pass.
        if (size < 0 || sha256 is not { Length: 64 } || !sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException($"Ungültige Größe oder SHA-256 für {path}.");
    }

    /// <summary>
    /// Profile paths must be canonical, lie under mods/ and appear once, compared without case.
    /// </summary>
    private static void RequireModPaths(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            if (string.IsNullOrEmpty(path)
                || !string.Equals(SafePaths.CanonicalRelative(path), path, StringComparison.Ordinal)
                || !path.StartsWith("mods/", StringComparison.Ordinal))
                throw new InvalidDataException($"Ungültiger Modpfad: {path}.");
        }
        // "mods/A.txt" and "mods/a.txt" together count as one distinct path, so the counts differ
        // and the list is refused.
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Count)
            throw new InvalidDataException("Modpfade sind doppelt vorhanden.");
    }
}
