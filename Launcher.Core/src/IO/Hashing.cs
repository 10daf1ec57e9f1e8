/*
 * Computes lowercase hex SHA-256 digests of byte arrays and files, and checks a file against an
 * expected size and digest. The checking method compares the length first, so a wrong-sized file
 * is refused without reading it. It then hashes the file in 1 MiB reads while reporting progress,
 * and compares the digests with FixedTimeEqualsHex.
 */
using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Contracts;

namespace Launcher.Core.IO;

public static class Hashing
{
    public static string Sha256Bytes(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancellationToken));
    }

    public static Task VerifyFileAsync(string path, long expectedSize, string expectedSha256, CancellationToken cancellationToken) =>
        VerifyFileAsync(path, expectedSize, expectedSha256, Path.GetFileName(path), null, cancellationToken);

    /// <summary>
    /// Throws InvalidDataException when the size or the SHA-256 differs; reports the hashed bytes.
    /// </summary>
    public static async Task VerifyFileAsync(string path, long expectedSize, string expectedSha256, string label,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        var size = new FileInfo(path).Length;
        // The length check runs before the file is opened, so a truncated partial fails here
        // without any hashing.
        if (size != expectedSize)
            throw new InvalidDataException($"Größe stimmt nicht: {label} ({size} statt {expectedSize} Bytes).");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
        {
            var buffer = new byte[1024 * 1024];
            long done = 0;
            // A first report of 0 bytes lets a listener show the total before any read; an empty
            // file gets only this report.
            progress?.Report(new OperationProgress(label, 0, size, OperationProgressUnit.Bytes));
            for (int read; (read = await input.ReadAsync(buffer, cancellationToken)) > 0;)
            {
                hash.AppendData(buffer, 0, read);
                done += read;
                progress?.Report(new OperationProgress(label, done, size, OperationProgressUnit.Bytes));
            }
        }
        // The expected digest may be in either case; strings of different length simply compare
        // unequal.
        if (!FixedTimeEqualsHex(Convert.ToHexStringLower(hash.GetHashAndReset()), expectedSha256))
            throw new InvalidDataException($"SHA-256 stimmt nicht: {label}.");
    }

    /// <summary>
    /// Compares two hex strings without regard to case, in time independent of where they differ.
    /// </summary>
    public static bool FixedTimeEqualsHex(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(a.ToLowerInvariant()), Encoding.ASCII.GetBytes(b.ToLowerInvariant()));
}
