using System.Security.Cryptography;

namespace Launcher.Core.Security;

/// <summary>
/// ECDSA P-256 signatures over SHA-256, in the DER form that `openssl dgst -sha256 -sign` writes.
/// </summary>
public static class LauncherSignatures
{
    public static bool Verify(byte[] data, byte[] signature, string publicKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
