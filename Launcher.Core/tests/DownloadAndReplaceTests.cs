/*
 * Tests resumed, verified downloads against a test repository, and the executable swap with its
 * health check. The first test shows that a partial named after the SHA-256 of the remote path is
 * resumed, survives a cancellation during hashing, and is deleted on a hash mismatch. The second
 * shows that the target is replaced only when the health callback reports true and is restored
 * otherwise.
 */
using System.Text;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Transport;
using Launcher.Core.Updating;

namespace Launcher.Core.Tests;

public sealed class DownloadAndReplaceTests
{
    [Fact]
    public async Task PartialDownloadResumesAndAWrongHashIsRefusedWithThePartialDeleted()
    {
        using var repository = new TestRepository();
        var bytes = new byte[300_000];
        Random.Shared.NextBytes(bytes);
        var file = await repository.UploadAsync("files/data.bin", bytes);
        var downloads = Path.Combine(repository.Folder, "downloads");
        var partial = Path.Combine(downloads, Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(file.Path)) + ".part");
        Directory.CreateDirectory(downloads);
        // A correct prefix: only a resumed transfer ends at the expected size and hash.
        File.WriteAllBytes(partial, bytes[..100_000]);

        // Completing from the 100,000-byte prefix gives all 300,000 bytes at the returned path.
        var completed = await VerifiedDownload.GetAsync(repository.Transport, file.Path, downloads, file.Size, file.Sha256);
        Assert.Equal(bytes, File.ReadAllBytes(completed));

        // Cancelled while the finished partial is hashed: the partial stays for the next attempt.
        File.WriteAllBytes(partial, bytes[..100_000]);
        using var cancellation = new CancellationTokenSource();
        // CancelOnReport cancels at the first progress report, which here comes when hashing
        // starts, after the partial is already full.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => VerifiedDownload.GetAsync(repository.Transport,
            file.Path, downloads, file.Size, file.Sha256, null, new CancelOnReport(cancellation), cancellation.Token));
        Assert.Equal(file.Size, new FileInfo(partial).Length);

        File.WriteAllBytes(partial, bytes[..100_000]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            VerifiedDownload.GetAsync(repository.Transport, file.Path, downloads, file.Size, new string('0', 64)));
        // A hash mismatch removes the partial, unlike cancellation, so the next attempt starts
        // from zero.
        Assert.False(File.Exists(partial));
    }

    [Fact]
    public async Task ExecutableIsReplacedWhenHealthyAndRestoredWhenNot()
    {
        using var repository = new TestRepository();
        Directory.CreateDirectory(repository.Folder);
        var target = Path.Combine(repository.Folder, "MelnoTor.exe");
        var candidate = Path.Combine(repository.Folder, "candidate.bin");
        File.WriteAllText(target, "old build");
        File.WriteAllText(candidate, "new build");
        var size = new FileInfo(candidate).Length;
        var sha256 = await Hashing.Sha256FileAsync(candidate, default);

        // A health callback returning true accepts the new executable.
        await AtomicExecutableUpdater.ApplyAsync(candidate, target, size, sha256, (_, _, _) => Task.FromResult(true));
        Assert.Equal("new build", File.ReadAllText(target));
        // Only the two files remain, so the update leaves no backup or temporary copy next to the
        // target.
        Assert.Equal(["MelnoTor.exe", "candidate.bin"], Directory.GetFiles(repository.Folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        File.WriteAllText(target, "old build");
        string? restarted = null;
        // A failing health check makes ApplyAsync throw, restore the old content, and pass the
        // target path to the restart callback.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AtomicExecutableUpdater.ApplyAsync(
            candidate, target, size, sha256, (_, _, _) => Task.FromResult(false), path => restarted = path));
        Assert.Equal("old build", File.ReadAllText(target));
        Assert.Equal(target, restarted);
    }

    private sealed class CancelOnReport(CancellationTokenSource source) : IProgress<OperationProgress>
    {
        /// <summary>
        /// Cancels on any report, so the first report of an operation ends it.
        /// </summary>
        public void Report(OperationProgress value) => source.Cancel();
    }
}
