/*
 * Exercises VerifiedDownload against a live FTPS server shared through the FtpsServer class
 * fixture. PublishAsync writes random bytes straight into the server folder and returns them with
 * their SHA-256. Each test then downloads into a fresh folder from Downloads and compares the
 * result byte for byte. One test first plants a half-written segment, and another expects the
 * error for a path the server lacks.
 */
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.Core.Tests;

public sealed class ExplicitFtpsTransportTests(FtpsServer server) : IClassFixture<FtpsServer>
{
    private async Task<(byte[] Bytes, string Sha256)> PublishAsync(string remotePath, int size)
    {
        // Random content means bytes written at a wrong offset cannot still match.
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(server.Folder, remotePath))!);
        await File.WriteAllBytesAsync(Path.Combine(server.Folder, remotePath), bytes);
        return (bytes, Hashing.Sha256Bytes(bytes));
    }

    private string Downloads() => Path.Combine(server.Folder, "downloads", Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task FileOfSeveralSegmentsArrivesWholeAndVerified()
    {
        // 10 MiB in 4 MiB targets: three segments over three parallel connections.
        var (bytes, sha256) = await PublishAsync("packs/large.bin", 10 * 1024 * 1024);

        var completed = await VerifiedDownload.GetAsync(server.Transport, "packs/large.bin", Downloads(), bytes.Length, sha256);

        Assert.Equal(bytes, await File.ReadAllBytesAsync(completed));
    }

    [Fact]
    public async Task HalfWrittenSegmentResumesAndTheResultVerifies()
    {
        var (bytes, sha256) = await PublishAsync("packs/resumed.bin", 12 * 1024 * 1024);
        var downloads = Downloads();
        // 12 MiB splits into three segments of 4194304 bytes each, and the planted file for the
        // first holds 2097152 of them. It sits in a folder named by the SHA-256 of the remote
        // path's UTF-8 bytes.
        var segments = Path.Combine(downloads, Hashing.Sha256Bytes("packs/resumed.bin"u8.ToArray()) + ".part.segments");
        Directory.CreateDirectory(segments);
        // The first of three equal segments, named by its range, holds half of its bytes.
        await File.WriteAllBytesAsync(Path.Combine(segments, "00-0-4194304.part"), bytes[..(2 * 1024 * 1024)]);

        var completed = await VerifiedDownload.GetAsync(server.Transport, "packs/resumed.bin", downloads, bytes.Length, sha256);

        Assert.Equal(bytes, await File.ReadAllBytesAsync(completed));
    }

    [Fact]
    public async Task MissingRemotePathGivesRepositoryObjectMissing()
    {
        await Assert.ThrowsAsync<RepositoryObjectMissingException>(() =>
            VerifiedDownload.GetAsync(server.Transport, "packs/missing.bin", Downloads(), 100, new string('0', 64)));
    }
}
