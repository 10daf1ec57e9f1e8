/*
 * Checks a loaded LauncherSettings before use and throws InvalidDataException with a German
 * message at the first rule it breaks, so a caller learns of only one problem at a time.
 */
namespace Launcher.Core.Contracts;

public static class SettingsValidation
{
    public static void Validate(LauncherSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.FtpsHost) || string.IsNullOrWhiteSpace(settings.ReaderUser))
            throw new InvalidDataException("Launcher-Konfiguration: FTPS-Server und Benutzer müssen gesetzt sein.");
        if (settings.FtpsPort is < 1 or > 65535)
            throw new InvalidDataException("Launcher-Konfiguration: FTPS-Port muss zwischen 1 und 65535 liegen.");
        // ParallelDownloads accepts 1 to 30 inclusive, so 0 or 31 fails.
        if (settings.ParallelDownloads is < 1 or > 30)
            throw new InvalidDataException("Launcher-Konfiguration: ParallelDownloads muss zwischen 1 und 30 liegen.");
        if (settings.MaximumArchiveExpandedBytes < 1 || settings.MaximumArchiveEntries < 1)
            throw new InvalidDataException("Launcher-Konfiguration: Archivgrenzen müssen positiv sein.");
    }
}
