/*
 * Downloads repository files over explicit FTPS with FluentFTP, whole or as byte ranges, both
 * through one append routine. That routine resumes from whatever the local file already holds and
 * opens a new client and connection per call. It seeks the remote file to the matching position
 * and copies until the range is full or the stream ends. A 550 reply becomes
 * RepositoryObjectMissingException, and other FTP, socket, TLS and timeout failures become
 * IOException.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using FluentFTP;
using FluentFTP.Exceptions;
using Launcher.Core.IO;

namespace Launcher.Core.Transport;

/// <summary>
/// Reads the pack repository over explicit FTPS: TLS on the control and the data connections, the
/// server's certificate checked by the system's trust and never accepted blindly. Each transfer
/// uses a connection of its own, so segments run in parallel.
/// </summary>
public sealed class ExplicitFtpsTransport : IRepositoryRangeReader
{
    private readonly string host;
    private readonly int port;
    private readonly string root;
    private readonly string user;
    private readonly string password;

    public ExplicitFtpsTransport(string host, int port, string root, string user, string password, int parallelDownloads)
    {
        this.host = host; this.port = port; this.root = root; this.user = user; this.password = password;
        MaximumParallelDownloads = parallelDownloads;
    }

    /// <summary>
    /// Segment size is fixed at 4 MiB; the parallel count comes from the constructor as given.
    /// </summary>
    public long TargetSegmentBytes => 4 * 1024 * 1024;
    public int MaximumParallelDownloads { get; }

    public Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) =>
        AppendAsync(remotePath, localPartPath, 0, null, expectedSize, progress, cancellationToken);

    /// <summary>
    /// A range's length is also its reported total, since the segment file holds only that range.
    /// </summary>
    public Task DownloadRangeAsync(string remotePath, string localSegmentPath, long offset, long length,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken) =>
        AppendAsync(remotePath, localSegmentPath, offset, length, length, progress, cancellationToken);

    /// <summary>
    /// Appends to the local file from the remote position offset + its length; with a length, the
    /// transfer stops once the local file holds that many bytes. Progress reports the local length.
    /// </summary>
    private async Task AppendAsync(string remotePath, string localPath, long offset, long? length, long? total,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath))!);
        // done is the local length; the remote read starts at offset + done, so a segment at
        // offset 8 MiB with 1 MiB already on disk resumes at 9 MiB.
        var done = File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
        var remaining = length - done;
        // For a whole-file download length is null, so remaining is null and this comparison is
        // false; only a full or overfull range returns early.
        if (remaining <= 0)
        {
            progress?.Report(new TransferProgress(remotePath, done, total));
            return;
        }
        var path = root.TrimEnd('/') + "/" + SafePaths.CanonicalRelative(remotePath);
        try
        {
            await using var client = new AsyncFtpClient(host, user, password, port, new FtpConfig
            {
                EncryptionMode = FtpEncryptionMode.Explicit,
                DataConnectionEncryption = true,
                ValidateAnyCertificate = false
            });
            await client.Connect(cancellationToken);
            await using var input = await client.OpenRead(path, FtpDataType.Binary, offset + done, true, cancellationToken);
            await using var output = new FileStream(localPath, FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024);
            var buffer = new byte[128 * 1024];
            while (remaining is null or > 0)
            {
                // Reads are capped at the bytes still missing, so a range never takes bytes past
                // its end; a null remaining uses the full buffer.
                var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining ?? buffer.Length)), cancellationToken);
                // The loop also stops when the server stream ends, whichever comes first.
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                remaining -= read;
                progress?.Report(new TransferProgress(remotePath, done, total));
            }
        }
        catch (FtpCommandException error) when (error.CompletionCode == "550")
        {
            throw new RepositoryObjectMissingException(remotePath, error);
        }
        catch (Exception error) when (error is FtpException or SocketException or AuthenticationException or TimeoutException)
        {
            throw new IOException($"FTPS-Übertragung fehlgeschlagen ({remotePath}): {error.Message}", error);
        }
    }
}
