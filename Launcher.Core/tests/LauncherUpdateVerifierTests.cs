/*
 * Checks LauncherUpdateVerifier with a fresh P-256 key and a temp package file for each test
 * instance. The constructor writes the package and builds a document stating its size and SHA-256.
 * VerifyAsync serializes that document, signs both it and the package with the key, and passes the
 * public key as PEM. One test expects the document back unchanged, and the other checks four
 * refusals that each break a single condition.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Security;

namespace Launcher.Core.Tests;

public sealed class LauncherUpdateVerifierTests : IDisposable
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string package = Path.GetTempFileName();
    private readonly LauncherUpdateDocument document;

    public LauncherUpdateVerifierTests()
    {
        File.WriteAllText(package, "launcher build 5");
        document = new LauncherUpdateDocument
        {
            BuildNumber = 5, MinimumUpdaterBuild = 2, PackagePath = "launcher/MelnoTor-5.exe",
            Size = new FileInfo(package).Length, Sha256 = Hashing.Sha256Bytes(File.ReadAllBytes(package))
        };
    }

    private byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    /// <summary>
    /// The defaults pass: the highest known build, 4, is below the document's 5, and updater build
    /// 2 meets its minimum of 2.
    /// </summary>
    private Task<LauncherUpdateDocument> VerifyAsync(LauncherUpdateDocument signed, byte[]? documentSignature = null, long highestBuild = 4, long updaterBuild = 2)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(signed, JsonFiles.Options);
        return LauncherUpdateVerifier.VerifyAsync(bytes, documentSignature ?? Sign(bytes), package,
            Sign(File.ReadAllBytes(package)), key.ExportSubjectPublicKeyInfoPem(), highestBuild, updaterBuild);
    }

    [Fact]
    public async Task SignedDocumentAndPackagePassAndComeBackAsTheDocument()
    {
        Assert.Equal(document, await VerifyAsync(document));
    }

    [Fact]
    public async Task BadSignatureChangedPackageOldBuildAndNewerUpdaterAreRefused()
    {
        await Assert.ThrowsAsync<CryptographicException>(() => VerifyAsync(document, Sign("other"u8.ToArray())));
        // The changed document is re-signed, so its signature still holds and the refusal comes
        // from the package no longer matching the stated hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => VerifyAsync(document with { Sha256 = new string('0', 64) }));
        // Build 5 is not above a highest known build of 5, and updater build 1 below is under the
        // minimum of 2.
        await Assert.ThrowsAsync<InvalidOperationException>(() => VerifyAsync(document, highestBuild: 5));
        await Assert.ThrowsAsync<NotSupportedException>(() => VerifyAsync(document, updaterBuild: 1));
    }

    public void Dispose()
    {
        key.Dispose();
        File.Delete(package);
    }
}
