/*
 * Swaps a verified single-file launcher executable into place and keeps the old one recoverable
 * until the new one proves healthy. ApplyAsync checks the paths, verifies the candidate's size and
 * SHA-256, copies it into the target's own directory, verifies the copy again, then calls
 * File.Replace so the old executable becomes a backup. The caller's callback starts the replaced
 * executable and reports health. On false or an exception, a second File.Replace swaps the backup
 * back and the previous version is restarted. A finally block removes temporary files.
 */
using Launcher.Core.IO;

namespace Launcher.Core.Updating;

/// <summary>
/// Ersetzt die laufende single-file EXE: same-volume Copy -> Hash ->
/// File.Replace(Backup) -> neue Prozess startet. Scheitert der Gesundheitstest, wird die alte
/// EXE zurückgesetzt und die alte Version gestartet.
/// </summary>
public static class AtomicExecutableUpdater
{
    public static async Task ApplyAsync(
        string verifiedCandidatePath, string targetExecutablePath,
        long expectedSize, string expectedSha256,
        Func<string, string, CancellationToken, Task<bool>> startAndConfirmHealth,
        Action<string>? restartPreviousVersion = null,
        CancellationToken cancellationToken = default)
    {
        var candidate = Path.GetFullPath(verifiedCandidatePath);
        var target = Path.GetFullPath(targetExecutablePath);
        if (!File.Exists(candidate)) throw new FileNotFoundException("Verifizierte Launcher-EXE fehlt.", candidate);
        if (!File.Exists(target)) throw new FileNotFoundException("Zu aktualisierende Launcher-EXE fehlt.", target);
        if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher-Ziel muss eine EXE-Datei sein.");
        var directory = Path.GetDirectoryName(target) ?? throw new InvalidOperationException("Launcher-Ziel hat kein Elternverzeichnis.");
        FileSystemSafety.RejectReparsePointsOnPath(Path.GetPathRoot(target) ?? throw new InvalidOperationException("Launcher-Ziel hat kein Laufwerk."), target);
        // Verifying the source before anything is written means a bad download fails with the
        // target untouched.
        await Hashing.VerifyFileAsync(candidate, expectedSize, expectedSha256, cancellationToken);
        // One id names all three side files of this attempt, so they do not clash with leftovers
        // from earlier attempts, which Copy with overwrite false would otherwise reject.
        var id = Guid.NewGuid().ToString("N");
        var fileName = Path.GetFileName(target);
        var staged = Path.Combine(directory, $".{fileName}.update-{id}.tmp");
        var backup = Path.Combine(directory, $".{fileName}.previous-{id}.bak");
        var failed = Path.Combine(directory, $".{fileName}.failed-{id}.tmp");
        bool replacementApplied = false;
        try
        {
            // Staging in the target's directory keeps the file on the same volume, which
            // File.Replace needs; the copy is hashed again because Replace installs the staged
            // bytes, not the candidate's.
            File.Copy(candidate, staged, overwrite: false);
            await Hashing.VerifyFileAsync(staged, expectedSize, expectedSha256, cancellationToken);
            TrySetHiddenAndTemporary(staged);
            try
            {
                // Afterwards target holds the new bytes, backup holds the old executable, and
                // staged no longer exists.
                File.Replace(staged, target, backup, ignoreMetadataErrors: true);
                replacementApplied = true;
                TrySetHiddenAndTemporary(backup);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // Kein Move-Fallback im Live-Update-Pfad. Ein Move wäre nicht atomar und auf
                // einem unerwarteten Laufwerkstyp nicht rollback-fähig.
                throw new IOException("Die Launcher-EXE konnte auf diesem Dateisystem nicht atomar ersetzt werden. Bitte den Launcher manuell aktualisieren.", error);
            }
            var health = Path.Combine(Path.GetTempPath(), $"MelnoTor-health-{Guid.NewGuid():N}");
            try
            {
                // A false result and any exception, including cancellation, both lead to the
                // rollback below.
                if (!await startAndConfirmHealth(target, health, cancellationToken))
                    throw new InvalidOperationException("Aktualisierter Launcher hat den Gesundheitstest nicht bestätigt.");
            }
            catch (Exception error)
            {
                try
                {
                    // Swaps back: the old executable returns to target and the rejected new one
                    // moves to failed.
                    File.Replace(backup, target, failed, ignoreMetadataErrors: true);
                    replacementApplied = false;
                    DeleteIfPresent(failed);
                    restartPreviousVersion?.Invoke(target);
                }
                catch (Exception rollbackError)
                {
                    // Ursprüngliche Ausnahme und Rollback-Ausnahme gemeinsam anzeigen.
                    throw new AggregateException("Launcher-Update und automatischer Rollback sind fehlgeschlagen.", error, rollbackError);
                }
                // Even after a successful rollback the original failure is rethrown, so the caller
                // still sees the update as failed.
                throw;
            }
            finally
            {
                DeleteIfPresent(health);
            }
            // Cleared before the backup is deleted, so the outer finally never tries to restore a
            // backup on success.
            replacementApplied = false;
            DeleteIfPresent(backup);
        }
        finally
        {
            DeleteIfPresent(staged);
            DeleteIfPresent(failed);
            // Fehlt die EXE nach einem angewendeten Ersatz, wird die Backup-EXE
            // wieder am stabilen Launcherpfad bereitgestellt.
            if (replacementApplied && File.Exists(backup) && !File.Exists(target))
                File.Move(backup, target);
        }
    }

    private static void TrySetHiddenAndTemporary(string path)
    {
        try
        {
            // ORing onto the current attributes keeps any flags already set.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden | FileAttributes.Temporary);
        }
        catch
        {
            // Metadaten-Härtung ist nach erfolgreichem Copy/Replace nicht rollback-relevant.
        }
    }

    private static void DeleteIfPresent(string path)
    {
        try
        {
            // A missing file is a no-op, so the finally blocks can pass paths that were never
            // created.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Datei kann noch gesperrt sein; Aufräumen ist nicht kritisch.
        }
    }
}
