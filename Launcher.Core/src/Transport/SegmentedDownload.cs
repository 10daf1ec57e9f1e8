/*
 * Downloads one remote file as several byte-range segment files in a sibling ".segments" directory
 * and then joins them into the part file. DownloadAsync computes the segment count and lays out
 * ranges with CreateRange. It removes foreign or oversized segment files and seeds the per-segment
 * and total counters from what is already on disk, so progress resumes where it stopped. Rounds of
 * parallel range downloads then cover only the still-incomplete segments, with concurrency
 * stepping down per RetryParallelism and a growing pause between rounds, while a missing remote
 * object aborts at once. Once every segment has its exact length, the segments are concatenated in
 * offset order into an ".assembling" file. That file is size-checked and moved onto the part path,
 * and DeleteResumeState removes the segment directory.
 */
using System.Collections.Concurrent;
using Launcher.Core.IO;

namespace Launcher.Core.Transport;

/// <summary>
/// Transfers an immutable FTP file as bounded byte ranges.
/// </summary>
/// <remarks>
/// Segment files are named by their absolute byte range, which lets an interrupted attempt resume with
/// the segments already present. The shared progress gate owns the cumulative byte counter.
/// </remarks>
internal static class SegmentedDownload
{
    /// <summary>
    /// Offset and Length are the absolute byte range this segment file must hold.
    /// </summary>
    private sealed record SegmentRange(long Offset, long Length, string LocalPath);
    /// <summary>
    /// Index is the segment's slot in completedPerSegment.
    /// </summary>
    private sealed record IndexedRange(int Index, SegmentRange Range);

    internal static int CalculateSegmentCount(long expectedSize, long targetSegmentBytes,
        int maximumParallelDownloads)
    {
        if (expectedSize < 1) throw new ArgumentOutOfRangeException(nameof(expectedSize));
        if (targetSegmentBytes < 1) throw new ArgumentOutOfRangeException(nameof(targetSegmentBytes));
        if (maximumParallelDownloads is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumParallelDownloads));
        }

        // This is the ceiling of expectedSize divided by targetSegmentBytes, capped by the
        // parallel limit; for example, 100 bytes with a 32-byte target gives 1 + 99 / 32 = 4
        // segments, while exactly 96 gives 1 + 95 / 32 = 3.
        return (int)Math.Min(1 + (expectedSize - 1) / targetSegmentBytes, maximumParallelDownloads);
    }

    internal static async Task DownloadAsync(IRepositoryRangeReader repository, string remotePath,
        string localPartPath, long expectedSize, IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        var segmentCount = CalculateSegmentCount(
            expectedSize, repository.TargetSegmentBytes, repository.MaximumParallelDownloads);
        // A file that fits into one segment is left to the non-segmented download path.
        if (segmentCount < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSize),
                "Für einen segmentierten Download werden mindestens zwei Segmente benötigt.");
        }

        var partialPath = Path.GetFullPath(localPartPath);
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
        if (File.Exists(partialPath))
        {
            // A non-empty part file is a resume state of the monolithic path, so it is kept and
            // the call refuses; an empty one is simply removed.
            if (new FileInfo(partialPath).Length > 0)
            {
                throw new InvalidOperationException(
                    "Ein segmentierter Download darf keine monolithische Teilübertragung überschreiben.");
            }

            File.Delete(partialPath);
        }
        var assemblyPath = partialPath + ".assembling";
        // A leftover assembly file from an interrupted join is discarded, because the segments
        // alone are the resume state.
        if (File.Exists(assemblyPath)) File.Delete(assemblyPath);

        var segmentDirectory = partialPath + ".segments";
        Directory.CreateDirectory(segmentDirectory);
        FileSystemSafety.RejectReparsePoints(segmentDirectory);

        var ranges = Enumerable.Range(0, segmentCount)
            .Select(index => CreateRange(segmentDirectory, expectedSize, segmentCount, index))
            .ToArray();
        // File names encode index, offset and length, so a changed size or segment count yields
        // new names and the old files are deleted rather than misread.
        RemoveStaleSegmentFiles(segmentDirectory, ranges.Select(range => range.LocalPath));

        var completedPerSegment = new long[segmentCount];
        var completedTotal = 0L;
        for (var index = 0; index < ranges.Length; index++)
        {
            var existingLength = File.Exists(ranges[index].LocalPath)
                ? new FileInfo(ranges[index].LocalPath).Length
                : 0;
            // A segment longer than its range cannot be correct and restarts from zero; shorter
            // ones are kept and counted as already done.
            if (existingLength > ranges[index].Length)
            {
                File.Delete(ranges[index].LocalPath);
                existingLength = 0;
            }
            completedPerSegment[index] = existingLength;
            completedTotal += existingLength;
        }

        // Range callbacks run concurrently, so this lock serializes every update of completedTotal
        // and completedPerSegment.
        var progressGate = new object();
        progress?.Report(new TransferProgress(remotePath, completedTotal, expectedSize));
        var indexedRanges = ranges.Select((range, index) => new IndexedRange(index, range)).ToArray();
        // The retry schedule is based on segmentCount, so the first round uses one connection per
        // segment.
        var retryParallelism = RetryParallelism(segmentCount);
        Exception? lastFailure = null;

        for (var attempt = 0; attempt < retryParallelism.Length; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // SegmentLength returns -1 for a missing file, so absent segments count as incomplete
            // too.
            var incompleteRanges = indexedRanges
                .Where(item => SegmentLength(item.Range.LocalPath) != item.Range.Length)
                .ToArray();
            if (incompleteRanges.Length == 0) break;

            var failures = new ConcurrentQueue<Exception>();
            var missingObjects = new ConcurrentQueue<RepositoryObjectMissingException>();
            // Parallelism never exceeds the number of ranges still left in this round.
            await Parallel.ForEachAsync(incompleteRanges, new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Min(retryParallelism[attempt], incompleteRanges.Length)
            }, async (item, token) =>
            {
                try
                {
                    await repository.DownloadRangeAsync(remotePath, item.Range.LocalPath, item.Range.Offset,
                        item.Range.Length, new InlineProgress(value =>
                    {
                        lock (progressGate)
                        {
                            // DownloadRangeAsync reports the complete local segment length. The bound
                            // protects the shared counter against an unexpectedly larger provider report.
                            var safeSegmentBytes = Math.Clamp(value.TransferredBytes, 0L, item.Range.Length);
                            // Each report replaces that segment's earlier contribution instead of
                            // adding to it; a segment moving from 40 to 100 bytes raises the total
                            // by 60.
                            completedTotal += safeSegmentBytes - completedPerSegment[item.Index];
                            completedPerSegment[item.Index] = safeSegmentBytes;
                            progress?.Report(new TransferProgress(remotePath, completedTotal, expectedSize));
                        }
                    }), token);
                }
                catch (RepositoryObjectMissingException ex)
                {
                    missingObjects.Enqueue(ex);
                }
                catch (IOException ex)
                {
                    // Only IOExceptions are collected for retry; any other exception, including
                    // cancellation, escapes ForEachAsync and ends the download.
                    failures.Enqueue(ex);
                }
            });

            // A missing remote object cannot be fixed by retrying, so it is rethrown before any
            // further round.
            if (missingObjects.TryPeek(out var missing)) throw missing;
            if (indexedRanges.All(item => SegmentLength(item.Range.LocalPath) == item.Range.Length)) break;

            // When every range returned without an IOException but some are still short, a
            // synthesized error stands in as the reason.
            lastFailure = failures.LastOrDefault() ??
                new InvalidDataException("Mindestens ein FTPS-Downloadsegment blieb unvollständig.");
            if (attempt + 1 < retryParallelism.Length)
            {
                // The pause grows linearly, 250 ms after the first round and 500 ms after the
                // second, and is skipped after the last round.
                await Task.Delay(TimeSpan.FromMilliseconds(250 * (attempt + 1)), cancellationToken);
            }
        }
        // Segments on disk are kept when all rounds are used up, so a later call resumes from
        // them.
        if (indexedRanges.Any(item => SegmentLength(item.Range.LocalPath) != item.Range.Length))
        {
            throw new IOException(
                $"FTPS-Segmentdownload ist nach {retryParallelism.Length} Versuchen mit automatisch reduzierter Parallelität fehlgeschlagen " +
                $"({string.Join(" → ", retryParallelism)} Verbindungen). Bereits geladene Segmente bleiben für den nächsten Versuch erhalten. " +
                $"Letzter Fehler: {lastFailure?.Message}", lastFailure);
        }
        foreach (var range in ranges)
        {
            if (!File.Exists(range.LocalPath) || new FileInfo(range.LocalPath).Length != range.Length)
            {
                throw new InvalidDataException("Ein FTPS-Downloadsegment ist unvollständig.");
            }
        }

        try
        {
            await using (var output = new FileStream(assemblyPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                // Ranges are stored in index order, which is ascending offset, so copying them one
                // after another rebuilds the file byte for byte.
                foreach (var range in ranges)
                {
                    await using var input = new FileStream(range.LocalPath, FileMode.Open,
                        FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
                    await input.CopyToAsync(output, 1024 * 1024, cancellationToken);
                }
                await output.FlushAsync(cancellationToken);
            }
            // The joined length must equal expectedSize before it may replace the part file.
            if (new FileInfo(assemblyPath).Length != expectedSize)
            {
                throw new InvalidDataException("Der zusammengesetzte FTPS-Download hat eine unerwartete Größe.");
            }
            File.Move(assemblyPath, partialPath, overwrite: true);
        }
        catch
        {
            // A failed join removes only the assembly file; the segments stay for the next
            // attempt.
            if (File.Exists(assemblyPath)) File.Delete(assemblyPath);
            throw;
        }

        // The segments are deleted only after the assembled part is in place.
        DeleteResumeState(partialPath);
        progress?.Report(new TransferProgress(remotePath, expectedSize, expectedSize));
    }

    internal static void DeleteResumeState(string localPartPath)
    {
        var partialPath = Path.GetFullPath(localPartPath);
        var assemblyPath = partialPath + ".assembling";
        if (File.Exists(assemblyPath)) File.Delete(assemblyPath);

        var segmentDirectory = partialPath + ".segments";
        if (!Directory.Exists(segmentDirectory)) return;
        FileSystemSafety.RejectReparsePoints(segmentDirectory);
        // Subdirectories make the call refuse, so only plain files are deleted before the
        // now-empty directory is removed.
        if (Directory.EnumerateDirectories(segmentDirectory).Any())
        {
            throw new InvalidDataException("Das Segmentverzeichnis enthält unerwartete Unterverzeichnisse.");
        }
        foreach (var file in Directory.EnumerateFiles(segmentDirectory)) File.Delete(file);
        Directory.Delete(segmentDirectory, recursive: false);
    }

    private static SegmentRange CreateRange(string directory, long expectedSize, int count, int index)
    {
        // The remainder is spread one byte each over the first segments; for 10 bytes in 3
        // segments, base 3 and remainder 1 give ranges 0–4, 4–3 and 7–3 as offset and length.
        var baseLength = expectedSize / count;
        var remainder = expectedSize % count;
        var offset = checked(baseLength * index + Math.Min(index, remainder));
        var length = baseLength + (index < remainder ? 1 : 0);
        // Two decimal digits keep ordinary listings sorted; the range ensures deterministic reuse.
        var file = $"{index:D2}-{offset}-{length}.part";
        return new SegmentRange(offset, length, Path.Combine(directory, file));
    }

    private static long SegmentLength(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;

    /// <summary>
    /// The requested concurrency is always the first attempt. A persistent failure is then
    /// retried with successively lower parallelism for the incomplete ranges.
    /// </summary>
    internal static int[] RetryParallelism(int maximumParallelDownloads)
    {
        if (maximumParallelDownloads is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumParallelDownloads));
        }

        // Each level is capped at the requested value and duplicates are removed, so 6 gives 6, 4,
        // 1 and 1 gives a single attempt; the array length is the number of rounds.
        return new[] { maximumParallelDownloads, 16, 8, 4, 1 }
            .Select(value => Math.Min(value, maximumParallelDownloads))
            .Distinct()
            .ToArray();
    }
    private static void RemoveStaleSegmentFiles(string directory, IEnumerable<string> expectedPaths)
    {
        // Full paths are compared case-insensitively, so a listed file differing only in letter
        // case from an expected path is kept.
        var expected = expectedPaths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (Directory.EnumerateDirectories(directory).Any())
        {
            throw new InvalidDataException("Das Segmentverzeichnis enthält unerwartete Unterverzeichnisse.");
        }
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            if (!expected.Contains(Path.GetFullPath(file))) File.Delete(file);
        }
    }

    /// <summary>
    /// Invokes the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context, so the locked counter update runs in step with
    /// the download.
    /// </summary>
    private sealed class InlineProgress : IProgress<TransferProgress>
    {
        private readonly Action<TransferProgress> report;
        public InlineProgress(Action<TransferProgress> report) => this.report = report;
        public void Report(TransferProgress value) => report(value);
    }
}
