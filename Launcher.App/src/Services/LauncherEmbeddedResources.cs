/*
 * Reads settings and the update public key from resources embedded in the executing assembly. A
 * missing resource throws, and settings JSON that deserializes to null throws as well.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.App.Services;

internal static class LauncherEmbeddedResources
{
    public static LauncherSettings ReadSettings() =>
        JsonSerializer.Deserialize<LauncherSettings>(ReadRequiredBytes("client-settings.json"), JsonFiles.Options)
        ?? throw new InvalidDataException("Eingebettete Launcher-Konfiguration ist leer.");

    public static string? ReadPublicKey()
    {
        string pem = Encoding.UTF8.GetString(ReadRequiredBytes("launcher-public-key.pem"));
        // A key whose text contains this marker counts as not configured, so ReadPublicKey yields
        // null and SelfUpdateService skips updating instead of failing.
        return pem.Contains("REPLACE_WITH", StringComparison.Ordinal) ? null : pem;
    }

    public static string ReadRequiredPublicKey() =>
        ReadPublicKey() ?? throw new InvalidOperationException("Eingebauter Update-Vertrauensschlüssel fehlt.");

    private static byte[] ReadRequiredBytes(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Eingebettete Ressource fehlt: " + name);
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
