/*
 * Produces a SHA-256-verified local copy of a remote file under a name built from a hash of the
 * UTF-8 remote path, and returns the path of the resulting ".download" file. An existing part of
 * exactly the expected size is verified and promoted without any transfer. Otherwise the segmented
 * transfer is chosen when the repository supports ranges, needs more than one segment and no
 * non-empty part exists. In every other case the reader's resumable DownloadAsync continues the
 * part. Any non-cancellation verification failure discards both the part and its segment state.
 */
using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Transport;

public static class VerifiedDownload
{
    public static async Task<string> GetAsync(IRepositoryReader repository, string remotePath, string downloadDirectory,
        long expectedSize, string expectedSha256, IProgress<TransferProgress>? progress = null,
        IProgress<OperationProgress>? operationProgress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(downloadDirectory);
        var identity = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(remotePath)) + ".part";
        var partial = Path.Combine(downloadDirectory, identity);
        // Only an exact size match is checked up front; shorter parts fall through to be resumed.
        if (File.Exists(partial) && new FileInfo(partial).Length == expectedSize)
        {
            try
            {
                await Hashing.VerifyFileAsync(partial, expectedSize, expectedSha256,
                    $"SHA-256 wird geprüft: {Path.GetFileName(remotePath)}", operationProgress, cancellationToken);
                // Clears any leftover segment directory or assembly file for this part before
                // promoting it.
                SegmentedDownload.DeleteResumeState(partial);
                // ChangeExtension swaps the ".part" suffix for ".download".
                var completedPath = Path.ChangeExtension(partial, ".download");
                File.Move(partial, completedPath, true);
                return completedPath;
            }
            catch (InvalidDataException)
            {
                // A same-size but corrupt partial must not be repaired with an unrelated suffix.
                File.Delete(partial);
                SegmentedDownload.DeleteResumeState(partial);
            }
        }

        // A non-empty part forces the monolithic resume path, because SegmentedDownload refuses to
        // overwrite one.
        if (repository is IRepositoryRangeReader segmentedRepository &&
            SegmentedDownload.CalculateSegmentCount(
                expectedSize, segmentedRepository.TargetSegmentBytes, segmentedRepository.MaximumParallelDownloads) > 1 &&
            (!File.Exists(partial) || new FileInfo(partial).Length == 0))
        {
            await SegmentedDownload.DownloadAsync(
                segmentedRepository, remotePath, partial, expectedSize, progress, cancellationToken);
        }
        else
        {
            await repository.DownloadAsync(remotePath, partial, expectedSize, progress, cancellationToken);
        }
        try
        {
            await Hashing.VerifyFileAsync(partial, expectedSize, expectedSha256,
                $"SHA-256 wird geprüft: {Path.GetFileName(remotePath)}", operationProgress, cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A partial that fails verification is discarded with its segments, so the next
            // attempt starts from zero instead of resuming corrupt bytes; a cancelled check keeps it.
            if (File.Exists(partial)) File.Delete(partial);
            SegmentedDownload.DeleteResumeState(partial);
            throw;
        }
        // Resume state is cleared only after the hash check passes.
        SegmentedDownload.DeleteResumeState(partial);
        var completed = Path.ChangeExtension(partial, ".download");
        File.Move(partial, completed, true);
        return completed;
    }
}
