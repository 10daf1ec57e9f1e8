/*
 * Checks two guards on their own. SafeArchive.ExtractAsync must refuse an escaping entry and
 * archives past their byte or entry limits. JsonFiles.ValidateKnownSchema must refuse an unknown
 * schema version, a non-canonical path and a case-only duplicate path. Each refusal is expected as
 * InvalidDataException, after a call with valid data has passed.
 */
using System.IO.Compression;
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;

namespace Launcher.Core.Tests;

public sealed class RuleTests
{
    [Fact]
    public async Task SafeArchiveRefusesAnEscapingEntryAndArchivesPastTheirLimits()
    {
        using var repository = new TestRepository();
        Directory.CreateDirectory(repository.Folder);
        // Each call writes its zip under a new name and extracts into its own output folder, so
        // the runs do not collide.
        async Task ExtractAsync(IEnumerable<KeyValuePair<string, string>> files, long maximumBytes, int maximumEntries)
        {
            var zip = Path.Combine(repository.Folder, Guid.NewGuid() + ".zip");
            File.WriteAllBytes(zip, TestRepository.Zip(files));
            await SafeArchive.ExtractAsync(zip, Path.Combine(repository.Folder, "out", Guid.NewGuid().ToString()), maximumBytes, maximumEntries, null, default);
        }
        var three = new Dictionary<string, string> { ["mods/a"] = "aaaa", ["mods/b"] = "bbbb", ["mods/c"] = "cccc" };

        // Three 4-byte entries total 12 bytes, so limits of 12 bytes and 3 entries pass, while 2
        // entries or 11 bytes must fail below.
        await ExtractAsync(three, 12, 3);
        await Assert.ThrowsAsync<InvalidDataException>(() => ExtractAsync([new("mods/../../evil.txt", "x")], 100, 10));
        await Assert.ThrowsAsync<InvalidDataException>(() => ExtractAsync(three, 100, 2));
        await Assert.ThrowsAsync<InvalidDataException>(() => ExtractAsync(three, 11, 10));
        Assert.False(File.Exists(Path.Combine(repository.Folder, "evil.txt")));
    }

    [Fact]
    public void ManifestWithUnknownSchemaNonCanonicalOrDuplicatePathIsRefused()
    {
        var file = new PackFile { RelativePath = "mods/a.txt", ObjectPath = "objects/a", Size = 1, Sha256 = new string('a', 64) };
        var manifest = new PackManifest
        {
            PackVersion = "1.0", Files = [file],
            Bootstrap = new PackBootstrap { Path = "releases/1.0/bootstrap.zip", Size = 1, Sha256 = new string('b', 64) }
        };
        // Returning without an exception is the passing case the variants below are measured
        // against.
        JsonFiles.ValidateKnownSchema(manifest);

        Assert.Throws<InvalidDataException>(() => JsonFiles.ValidateKnownSchema(manifest with { SchemaVersion = 2 }));
        Assert.Throws<InvalidDataException>(() => JsonFiles.ValidateKnownSchema(manifest with { Files = [file with { RelativePath = "mods/x/../a.txt" }] }));
        // mods/A.TXT clashes with mods/a.txt although the strings differ, so paths must be
        // compared without regard to case.
        Assert.Throws<InvalidDataException>(() => JsonFiles.ValidateKnownSchema(manifest with { Files = [file, file with { RelativePath = "mods/A.TXT" }] }));
    }
}
