/*
 * Implements the repository reader and writer over a local directory, resolving every remote path
 * through SafePaths.ResolveUnderRoot against the constructor's root before touching the file
 * system. Downloads resume by appending to an existing local part file. Uploads write a uniquely
 * named temporary sibling and then move it into place without overwriting. Both transfers stream
 * through CopyAsync, which reports cumulative progress after each buffer. The remaining async
 * members finish synchronously and do not use their cancellation token.
 */
using Launcher.Core.IO;

namespace Launcher.Core.Transport;

public sealed class LocalRepositoryTransport : IRepositoryWriter, IRepositoryReader
{
    private readonly string root;
    public LocalRepositoryTransport(string root) { this.root = root; }

    public Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(SafePaths.ResolveUnderRoot(root, remoteDirectory));
        return Task.CompletedTask;
    }

    public async Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var source = SafePaths.ResolveUnderRoot(root, remotePath);
        Directory.CreateDirectory(Path.GetDirectoryName(localPartPath)!);
        // The length of an existing part file is the resume offset, so only the missing tail of
        // the source is read.
        var offset = File.Exists(localPartPath) ? new FileInfo(localPartPath).Length : 0;
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        // A part longer than the source cannot be a prefix of it, so it is dropped and the copy
        // restarts; for example, a 10 MB part against an 8 MB source resets the offset to 0.
        if (offset > input.Length)
        {
            File.Delete(localPartPath);
            offset = 0;
        }
        // Seeking the source to the part's length lines the bytes read up with the Append-mode
        // output opened next.
        input.Position = offset;
        await using var output = new FileStream(localPartPath, FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan);
        // The progress total falls back to the source length when no size is expected, and
        // counting starts at the offset so reports stay cumulative across resumes.
        await CopyAsync(input, output, remotePath, offset, expectedSize ?? input.Length, progress, cancellationToken);
    }

    public async Task UploadAtomicAsync(string localPath, string remotePath,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var target = SafePaths.ResolveUnderRoot(root, remotePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Targets are treated as immutable, so an existing one is an error rather than a
        // replacement.
        if (File.Exists(target))
        {
            throw new IOException($"Unveränderliches Ziel existiert bereits: {remotePath}");
        }
        // The GUID suffix gives each upload its own temporary name beside the target, so parallel
        // uploads of the same path do not share a file.
        var temporary = $"{target}.upload-{Guid.NewGuid():N}";
        await using var input = File.OpenRead(localPath);
        try
        {
            // The inner using block closes the temporary file before the move below; CreateNew
            // fails instead of reusing a file that already exists.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await CopyAsync(input, output, remotePath, 0, input.Length, progress, cancellationToken);
            }
            // With overwrite disabled, a target that appears after the existence check makes the
            // move throw, and the catch removes the temporary file.
            File.Move(temporary, target, overwrite: false);
        }
        catch
        {
            // A failed or cancelled upload leaves no temporary file behind in the repository.
            File.Delete(temporary);
            throw;
        }
    }

    public Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        var directory = SafePaths.ResolveUnderRoot(root, remoteDirectory);
        // Returns bare names of files and subdirectories in ordinal order, and an empty list when
        // the directory does not exist.
        return Task.FromResult<IReadOnlyList<string>>(Directory.Exists(directory)
            ? Directory.EnumerateFileSystemEntries(directory).Select(Path.GetFileName).Where(name => name is not null).OrderBy(name => name, StringComparer.Ordinal).Cast<string>().ToArray()
            : []);
    }

    public Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        File.Delete(SafePaths.ResolveUnderRoot(root, remotePath));
        return Task.CompletedTask;
    }

    public Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        // Non-recursive, so a directory that still has entries makes Directory.Delete throw.
        Directory.Delete(SafePaths.ResolveUnderRoot(root, remoteDirectory), recursive: false);
        return Task.CompletedTask;
    }

    public Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default)
    {
        var from = SafePaths.ResolveUnderRoot(root, fromRemotePath);
        var to = SafePaths.ResolveUnderRoot(root, toRemotePath);
        // A directory move never replaces an existing target, while a file rename overwrites one.
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to, overwrite: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The transferred argument is the starting count, for example a resume offset, so every report
    /// carries the running total rather than only this call's bytes.
    /// </summary>
    internal static async Task CopyAsync(Stream input, Stream output, string artifact, long transferred, long? total,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var buffer = new byte[128 * 1024];
        for (int read; (read = await input.ReadAsync(buffer, cancellationToken)) > 0;)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            transferred += read;
            progress?.Report(new TransferProgress(artifact, transferred, total));
        }
    }
}
