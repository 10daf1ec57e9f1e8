namespace Launcher.Core.Transport;

/// <summary>
/// Reads files of the pack repository by their path relative to its root.
/// </summary>
public interface IRepositoryReader
{
    /// <summary>
    /// Appends to an existing partial from its length, so an interrupted transfer resumes.
    /// </summary>
    Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// A reader that can fetch byte ranges, so large files arrive as parallel segments.
/// </summary>
public interface IRepositoryRangeReader : IRepositoryReader
{
    long TargetSegmentBytes { get; }
    int MaximumParallelDownloads { get; }

    /// <summary>
    /// Resumes the segment file from its length and reports the segment file's whole length.
    /// </summary>
    Task DownloadRangeAsync(string remotePath, string localSegmentPath, long offset, long length,
        IProgress<TransferProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>
/// Publishes to the pack repository.
/// </summary>
public interface IRepositoryWriter
{
    Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task UploadAtomicAsync(string localPath, string remotePath,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default);
    Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// The remote file does not exist; retrying will not make it appear.
/// </summary>
public sealed class RepositoryObjectMissingException(string remotePath, Exception? innerException = null)
    : IOException("Im Repository fehlt: " + remotePath, innerException);
