/*
 * Returns the parsed document only after every check passes, and each kind of failure has its own
 * exception type. CryptographicException means either signature failed, InvalidDataException a
 * null document or a broken schema, InvalidOperationException an older or equal build, and
 * NotSupportedException an updater that is too old.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Security;

/// <summary>
/// Checks a launcher update before it is applied: the document's signature before anything parses
/// it, then its schema, the build floors, the package's size and hash, and the package's signature.
/// </summary>
public static class LauncherUpdateVerifier
{
    public static async Task<LauncherUpdateDocument> VerifyAsync(byte[] documentBytes, byte[] documentSignature,
        string packagePath, byte[] packageSignature, string publicKeyPem, long highestBuild, long currentUpdaterBuild,
        CancellationToken cancellationToken = default)
    {
        if (!LauncherSignatures.Verify(documentBytes, documentSignature, publicKeyPem))
            throw new CryptographicException("Launcher-Update-Metadaten sind nicht gültig signiert.");
        var document = JsonSerializer.Deserialize<LauncherUpdateDocument>(documentBytes, JsonFiles.Options)
            ?? throw new InvalidDataException("Launcher-Update-Metadaten sind leer.");
        JsonFiles.ValidateKnownSchema(document);
        // An equal build counts as a replay: with highestBuild 12, build 12 is refused and build
        // 13 accepted.
        if (document.BuildNumber <= highestBuild)
            throw new InvalidOperationException("Zurückgespieltes Launcher-Update wurde abgewiesen.");
        if (document.MinimumUpdaterBuild > currentUpdaterBuild)
            throw new NotSupportedException("Dieses Update benötigt eine neuere Launcher-Update-Engine.");
        await Hashing.VerifyFileAsync(packagePath, document.Size, document.Sha256, cancellationToken);
        // The package is read whole into memory for its signature, after the hash check has
        // already confirmed its size.
        if (!LauncherSignatures.Verify(await File.ReadAllBytesAsync(packagePath, cancellationToken), packageSignature, publicKeyPem))
            throw new CryptographicException("Launcher-Paket ist nicht gültig signiert.");
        return document;
    }
}
