/*
 * Performs the second half of a self-update inside the temporary copy started by
 * SelfUpdateService. RunAsync checks that it runs from a correctly named temp folder and parses
 * strict command-line arguments. It then waits for the old launcher to exit, verifies document,
 * package and signatures again with the embedded key, and lets AtomicExecutableUpdater swap the
 * executable. It supplies a health callback that starts the candidate and waits for it to write
 * "ok" to a health file, plus a callback that restarts a previous executable. A finally block
 * schedules removal of the temp folder on Windows.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Security;
using Launcher.Core.Updating;

namespace Launcher.App.Services;

internal static class SelfUpdaterMode
{
    public const string Switch = "--apply-self-update";

    /// <summary>
    /// Matching is case-insensitive and works at any position, unlike the strict one-occurrence
    /// parsing in Required.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Any(argument => argument.Equals(Switch, StringComparison.OrdinalIgnoreCase));

    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            // The base directory is the running copy's folder; refusing any location other than a
            // correctly named temp child means the installed launcher cannot run this mode against
            // its own folder.
            string updaterDirectory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (!IsValidTemporaryUpdaterDirectory(updaterDirectory))
            {
                throw new InvalidOperationException("Der interne Updater-Modus darf nur aus seiner temporären Selbstkopie laufen.");
            }

            int parentPid = ParsePositiveInt(Required(args, "--wait-pid"), "--wait-pid");
            // Waiting on its own id would never see an exit and would only end at the timeout.
            if (parentPid == Environment.ProcessId) throw new ArgumentException("Updater darf nicht auf sich selbst warten.");
            string documentPath = RequiredFile(args, "--document");
            string documentSignaturePath = RequiredFile(args, "--document-signature");
            string candidatePath = RequiredFile(args, "--package");
            string packageSignaturePath = RequiredFile(args, "--package-signature");
            // RequiredFile makes each path absolute and requires the file to exist, so the target
            // executable must already be present.
            string targetExecutable = RequiredFile(args, "--target-executable");
            long highestBuild = ParseNonNegativeLong(Required(args, "--highest-build"), "--highest-build");
            // The target must lie outside the updater folder; otherwise the copy would be
            // replacing its own running image.
            if (IsUnderDirectory(targetExecutable, updaterDirectory))
            {
                throw new InvalidDataException("Die temporäre Updater-Kopie darf sich nicht selbst ersetzen.");
            }

            await WaitForExitAsync(parentPid, TimeSpan.FromSeconds(60));
            // The files are reread after the wait and verified again here rather than relying on
            // the parent's earlier check.
            byte[] documentBytes = await File.ReadAllBytesAsync(documentPath);
            byte[] documentSignature = await File.ReadAllBytesAsync(documentSignaturePath);
            byte[] packageSignature = await File.ReadAllBytesAsync(packageSignaturePath);
            string publicKey = LauncherEmbeddedResources.ReadRequiredPublicKey();
            // The rollback floor is the larger of the passed mark and this copy's own build.
            // Example: passed 4, own build 5 gives floor 5.
            LauncherUpdateDocument update = await LauncherUpdateVerifier.VerifyAsync(
                documentBytes,
                documentSignature,
                candidatePath,
                packageSignature,
                publicKey,
                Math.Max(highestBuild, SelfUpdateService.CurrentLauncherBuild),
                SelfUpdateService.CurrentUpdaterBuild);

            // Size and SHA-256 come from the freshly verified document, so the candidate is
            // checked against signed values.
            await AtomicExecutableUpdater.ApplyAsync(
                candidatePath,
                targetExecutable,
                update.Size,
                update.Sha256,
                async (executable, healthFile, cancellationToken) =>
                {
                    // The candidate starts in its install folder and is told through
                    // --update-health-file where to report health.
                    string installDirectory = Path.GetDirectoryName(executable)
                        ?? throw new InvalidOperationException("Launcher-EXE hat kein Arbeitsverzeichnis.");
                    ProcessStartInfo start = new(executable)
                    {
                        WorkingDirectory = installDirectory,
                        UseShellExecute = false
                    };
                    start.ArgumentList.Add("--update-health-file");
                    start.ArgumentList.Add(healthFile);
                    Process launcher = Process.Start(start)
                        ?? throw new InvalidOperationException("Aktualisierter Launcher konnte nicht gestartet werden.");
                    // On timeout or early exit a still-running candidate is killed with its whole
                    // process tree and awaited before false is returned.
                    if (await WaitForHealthAsync(launcher, healthFile, TimeSpan.FromSeconds(30), cancellationToken)) return true;
                    if (!launcher.HasExited)
                    {
                        launcher.Kill(entireProcessTree: true);
                        await launcher.WaitForExitAsync(cancellationToken);
                    }
                    return false;
                },
                previousExecutable =>
                {
                    // Unlike the health check this start uses the shell, and the returned process
                    // is not tracked.
                    Process.Start(new ProcessStartInfo(previousExecutable)
                    {
                        WorkingDirectory = Path.GetDirectoryName(previousExecutable),
                        UseShellExecute = true
                    });
                });

            // The new build is recorded only after ApplyAsync returns; a failure here is logged
            // but still exits with 0 because the swap itself did not throw.
            try { await RecordHighestBuildAsync(update.BuildNumber); }
            catch (Exception exception)
            {
                await WriteErrorAsync("Launcher-Buildstatus konnte nach erfolgreichem Start nicht gespeichert werden", exception);
            }

            return 0;
        }
        catch (Exception exception)
        {
            // Any earlier failure, including bad arguments, a verification error or a wait
            // timeout, is appended to the temp error log and gives exit code 1.
            await WriteErrorAsync("Updater fehlgeschlagen", exception);
            return 1;
        }
        finally
        {
            ScheduleTemporarySelfCleanup();
        }
    }

    /// <summary>
    /// Accepts only a direct child of the temp folder whose name is the prefix followed by a GUID
    /// in 32-digit "N" format. A nested folder or a hyphenated GUID fails, and malformed paths
    /// return false instead of throwing.
    /// </summary>
    internal static bool IsValidTemporaryUpdaterDirectory(string path)
    {
        try
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(full), temp, StringComparison.OrdinalIgnoreCase)) return false;
            string name = Path.GetFileName(full);
            return name.StartsWith("MelnoTor-Updater-", StringComparison.Ordinal)
                && Guid.TryParseExact(name["MelnoTor-Updater-".Length..], "N", out _);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private static async Task WaitForExitAsync(int processId, TimeSpan timeout)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            using CancellationTokenSource cts = new(timeout);
            // Waits up to 60 seconds; a timeout throws OperationCanceledException, which the
            // caller's catch logs. A parent that is already gone makes GetProcessById throw
            // ArgumentException, and the wait is skipped.
            await process.WaitForExitAsync(cts.Token);
        }
        catch (ArgumentException) { /* Parent liegt bereits nicht mehr vor. */ }
    }

    private static async Task<bool> WaitForHealthAsync(Process process, string healthFile, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Polls every 250 ms until the deadline. It returns true once the file holds exactly "ok"
        // with no newline, and false if the process exits first or time runs out. Because the file
        // is checked before the exit test, a launcher that writes "ok" and exits in the same
        // interval still counts as healthy.
        DateTime until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            bool healthy = File.Exists(healthFile) && string.Equals(
                await File.ReadAllTextAsync(healthFile, cancellationToken), "ok", StringComparison.Ordinal);
            if (healthy) return true;
            if (process.HasExited) return false;
            await Task.Delay(250, cancellationToken);
        }
        return false;
    }

    private static async Task RecordHighestBuildAsync(long build)
    {
        // Uses the default paths because the copy runs from temp. The mark only rises, so a build
        // at or below the stored value leaves the file untouched.
        LauncherPaths paths = LauncherPaths.CreateDefault();
        paths.EnsureCreated();
        LauncherState state = File.Exists(paths.StateFile)
            ? JsonFiles.Read<LauncherState>(paths.StateFile)
            : new LauncherState();
        JsonFiles.ValidateKnownSchema(state);
        if (build > state.HighestLauncherBuild)
            await JsonFiles.WriteAtomicAsync(paths.StateFile, state with { HighestLauncherBuild = build });
    }

    private static Task WriteErrorAsync(string context, Exception exception)
    {
        // The exception text passes through AppLog.Redact, and lines are appended, so earlier
        // failures stay in the same log.
        string line = $"{DateTimeOffset.Now:u} {context}: {AppLog.Redact(exception.ToString())}{Environment.NewLine}";
        return File.AppendAllTextAsync(ErrorLogPath, line);
    }

    internal static string ErrorLogPath => Path.Combine(Path.GetTempPath(), "MelnoTor-updater-error.log");

    private static void ScheduleTemporarySelfCleanup()
    {
        if (!OperatingSystem.IsWindows()) return;
        string directory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // Skipped outside Windows or outside a valid temp updater folder, so a run from another
        // location never deletes its own folder.
        if (!IsValidTemporaryUpdaterDirectory(directory)) return;
        // Das aktuelle PE darf sich nicht selbst löschen. Ein verborgenes PowerShell
        // ist nativ vorhanden und wartet nur auf denselben Prozess.
        string escaped = directory.Replace("'", "''", StringComparison.Ordinal);
        ProcessStartInfo start = new("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-WindowStyle");
        start.ArgumentList.Add("Hidden");
        start.ArgumentList.Add("-Command");
        // Single quotes in the path are doubled because it sits inside a single-quoted PowerShell
        // string; removal runs only after Wait-Process sees this process exit.
        start.ArgumentList.Add($"Wait-Process -Id {Environment.ProcessId}; Remove-Item -LiteralPath '{escaped}' -Recurse -Force");
        Process.Start(start);
    }

    private static string RequiredFile(string[] args, string name)
    {
        string path = Path.GetFullPath(Required(args, name));
        if (!File.Exists(path)) throw new FileNotFoundException("Argumentdatei fehlt: " + name, path);
        return path;
    }

    private static string Required(string[] args, string name)
    {
        int[] positions = args.Select((value, index) => (value, index))
            .Where(item => item.value.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.index).ToArray();
        // The name must appear exactly once, case-insensitively, and be followed by a value not
        // starting with two dashes. Example: [--package, --document, x] fails for --package, and a
        // repeated name fails even with equal values.
        if (positions.Length != 1 || positions[0] + 1 >= args.Length || args[positions[0] + 1].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException("Argument fehlt oder ist mehrfach vorhanden: " + name);
        return args[positions[0] + 1];
    }

    private static int ParsePositiveInt(string value, string name)
    {
        // NumberStyles.None rejects signs, whitespace and separators, and zero is refused as well.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) || parsed <= 0)
            throw new ArgumentException("Argument ist keine positive Ganzzahl: " + name);
        return parsed;
    }

    private static long ParseNonNegativeLong(string value, string name)
    {
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long parsed) || parsed < 0)
            throw new ArgumentException("Argument ist keine nichtnegative Ganzzahl: " + name);
        return parsed;
    }

    private static bool IsUnderDirectory(string path, string directory)
    {
        string fullPath = Path.GetFullPath(path);
        // The trailing separator keeps a sibling such as "dirX" from counting as inside "dir".
        string directoryPrefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
