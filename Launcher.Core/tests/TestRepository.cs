using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.Core.Tests;

/// <summary>
/// A pack repository and a launcher root in one temp folder. Releases are published the way a
/// publisher does it: objects, zips and manifests uploaded with UploadAtomicAsync.
/// </summary>
internal sealed class TestRepository : IDisposable
{
    public TestRepository()
    {
        Transport = new LocalRepositoryTransport(RepositoryFolder);
        Paths = new LauncherPaths(Path.Combine(Folder, "launcher"));
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    public string RepositoryFolder => Path.Combine(Folder, "repository");
    public LocalRepositoryTransport Transport { get; }
    public LauncherPaths Paths { get; }

    /// <summary>
    /// Publishes a release of the given files (path below the profile, text). With a previous
    /// release, it gets a patch of the new and changed files whose tombstones are the files it drops.
    /// </summary>
    public async Task<PackManifest> PublishAsync(string version, IReadOnlyDictionary<string, string> files, PackManifest? from = null, string? gameBuild = null)
    {
        var entries = new List<PackFile>();
        foreach (var (path, text) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var uploaded = await UploadAsync("objects/" + Hashing.Sha256Bytes(bytes), bytes);
            entries.Add(new PackFile { RelativePath = path, ObjectPath = uploaded.Path, Size = uploaded.Size, Sha256 = uploaded.Sha256 });
        }
        PackPatch? patch = null;
        if (from is not null)
        {
            var changed = files.Where(file => !from.Files.Any(old => old.RelativePath == file.Key
                && old.Sha256 == entries.Single(entry => entry.RelativePath == file.Key).Sha256));
            var archive = await UploadAsync($"releases/{version}/patch.zip", Zip(changed));
            patch = new PackPatch
            {
                FromPackVersion = from.PackVersion, Path = archive.Path, Size = archive.Size, Sha256 = archive.Sha256,
                Tombstones = from.Files.Select(file => file.RelativePath).Except(files.Keys).ToArray()
            };
        }
        var manifest = new PackManifest
        {
            PackVersion = version, GameBuild = gameBuild, Files = entries, Patch = patch,
            Bootstrap = await UploadAsync($"releases/{version}/bootstrap.zip", Zip(files))
        };
        await UploadAsync($"releases/{version}/manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, JsonFiles.Options));
        return manifest;
    }

    /// <summary>Uploads unless the path exists already (an object shared by two releases).</summary>
    public async Task<PackBootstrap> UploadAsync(string remotePath, byte[] bytes)
    {
        var result = new PackBootstrap { Path = remotePath, Size = bytes.Length, Sha256 = Hashing.Sha256Bytes(bytes) };
        if (File.Exists(Path.Combine(RepositoryFolder, remotePath))) return result;
        var local = Path.Combine(Folder, "upload-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        await File.WriteAllBytesAsync(local, bytes);
        await Transport.UploadAtomicAsync(local, remotePath);
        File.Delete(local);
        return result;
    }

    public static byte[] Zip(IEnumerable<KeyValuePair<string, string>> files)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (path, text) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                writer.Write(text);
            }
        }
        return memory.ToArray();
    }

    /// <summary>The files below mods/ with their text, keyed by their path below the profile.</summary>
    public Dictionary<string, string> ReadMods() =>
        Directory.EnumerateFiles(Paths.Mods, "*", SearchOption.AllDirectories)
            .ToDictionary(path => Path.GetRelativePath(Paths.Profile, path).Replace('\\', '/'), File.ReadAllText);

    public LauncherState ReadState() => JsonFiles.Read<LauncherState>(Paths.StateFile);

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
