/*
 * Checks a remote repository for a signed, newer launcher build and hands a verified package to a
 * temporary copy of the running executable. TryStartUpdateAsync first enforces the rollback
 * high-water mark kept in the state file. It then downloads and verifies the signed metadata,
 * downloads the package checked by size and hash, and verifies everything again with the package
 * signature. Finally it launches the copy in self-updater mode, passing all file paths as
 * arguments. The copy receives this process id and waits for it to exit before replacing the
 * target executable.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Security;
using Launcher.Core.Transport;

namespace Launcher.App.Services;

public sealed class SelfUpdateService : ISelfUpdateService
{
    /// <summary>
    /// Version of the apply procedure this code implements; documents demanding a higher
    /// MinimumUpdaterBuild are refused below.
    /// </summary>
    public const long CurrentUpdaterBuild = 2;
    /// <summary>
    /// Read from the LauncherBuildNumber assembly metadata; a missing or unparsable value falls
    /// back to 1, so an unstamped build compares as build 1 in every rollback check.
    /// </summary>
    public static long CurrentLauncherBuild =>
        long.TryParse(Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                          .FirstOrDefault(attribute => attribute.Key == "LauncherBuildNumber")?.Value,
                      out long value)
            ? value
            : 1;

    private readonly LauncherPaths _paths;
    private readonly IRepositoryReader _repository;
    private readonly AppLog _log;
    /// <summary>
    /// False while the reader password still contains the marker text; TryStartUpdateAsync then
    /// returns false right after the rollback check, before any network access.
    /// </summary>
    private readonly bool _configured;

    public IProgress<TransferProgress>? TransferProgress { get; set; }
    public IProgress<OperationProgress>? OperationProgress { get; set; }

    public SelfUpdateService(LauncherPaths paths, LauncherSettings settings, AppLog log)
    {
        _paths = paths;
        _log = log;
        _configured = !settings.ReaderPassword.Contains("CHANGE-ME", StringComparison.OrdinalIgnoreCase);
        _repository = new ExplicitFtpsTransport(settings.FtpsHost, settings.FtpsPort, settings.FtpsRoot,
            settings.ReaderUser, settings.ReaderPassword, settings.ParallelDownloads);
    }

    public async Task<bool> TryStartUpdateAsync(CancellationToken cancellationToken = default)
    {
        // The stored HighestLauncherBuild is a high-water mark: running a lower build throws, and
        // running a higher one raises it first. Example: stored 4, running 5 rewrites the state to
        // 5; stored 6, running 5 throws.
        LauncherState state = File.Exists(_paths.StateFile)
            ? JsonFiles.Read<LauncherState>(_paths.StateFile) : new LauncherState();
        JsonFiles.ValidateKnownSchema(state);
        if (CurrentLauncherBuild < state.HighestLauncherBuild)
        {
            throw new InvalidOperationException("Eine lokal zurückgespielte Launcher-Version wurde abgewiesen.");
        }
        if (CurrentLauncherBuild > state.HighestLauncherBuild)
        {
            state = state with { HighestLauncherBuild = CurrentLauncherBuild };
            await JsonFiles.WriteAtomicAsync(_paths.StateFile, state, cancellationToken);
        }

        // The high-water mark above is still maintained when updating is not configured or no key
        // is embedded.
        if (!_configured) return false;
        string? publicKey = LauncherEmbeddedResources.ReadPublicKey();
        if (publicKey is null) return false;

        string metadataWork = Path.Combine(_paths.Downloads, "launcher-update");
        Directory.CreateDirectory(metadataWork);
        string documentPath;
        try
        {
            // Only a missing metadata document counts as no channel yet; a missing signature file
            // or any other transfer error propagates.
            documentPath = await DownloadFreshAsync("launcher/latest.json", metadataWork, cancellationToken);
        }
        catch (RepositoryObjectMissingException)
        {
            _log.Write("Noch kein signierter Launcher-Updatekanal veröffentlicht; der lokale Build wird weiter verwendet.");
            return false;
        }
        string documentSignaturePath = await DownloadFreshAsync("launcher/latest.sig", metadataWork, cancellationToken);
        byte[] documentBytes = await File.ReadAllBytesAsync(documentPath, cancellationToken);
        byte[] documentSignature = await File.ReadAllBytesAsync(documentSignaturePath, cancellationToken);
        // The signature covers the raw bytes, so the JSON is deserialized only after verification
        // succeeds.
        if (!LauncherSignatures.Verify(documentBytes, documentSignature, publicKey))
        {
            throw new CryptographicException("Launcher-Update-Metadaten sind nicht gültig signiert.");
        }

        LauncherUpdateDocument document = JsonSerializer.Deserialize<LauncherUpdateDocument>(
                                              documentBytes,
                                              JsonFiles.Options)
                                          ?? throw new InvalidDataException("Launcher-Update-Metadaten sind leer.");
        JsonFiles.ValidateKnownSchema(document);
        // A document not newer than the running build is not an error; the method just reports
        // that no update was started.
        if (document.BuildNumber <= CurrentLauncherBuild) return false;
        if (document.BuildNumber <= state.HighestLauncherBuild)
        {
            throw new InvalidOperationException("Zurückgespieltes Launcher-Update wurde abgewiesen.");
        }
        if (document.MinimumUpdaterBuild > CurrentUpdaterBuild)
        {
            throw new NotSupportedException("Dieses Update benötigt eine neuere Launcher-Update-Engine.");
        }

        string? currentExecutable = Environment.ProcessPath;
        // The running executable is both the source copied into the temp folder and the target the
        // updater replaces; it is made absolute because the child runs with the temp folder as its
        // working directory.
        if (string.IsNullOrWhiteSpace(currentExecutable) || !File.Exists(currentExecutable))
        {
            throw new FileNotFoundException("Pfad der laufenden Launcher-EXE konnte nicht bestimmt werden.", currentExecutable);
        }
        currentExecutable = Path.GetFullPath(currentExecutable);

        // The name is a fixed prefix plus a GUID in 32-digit "N" format directly under the temp
        // folder, exactly the shape IsValidTemporaryUpdaterDirectory accepts; changing either side
        // makes the copy refuse to run.
        string temporaryUpdater = Path.Combine(Path.GetTempPath(), "MelnoTor-Updater-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryUpdater);
        try
        {
            // The package is checked against the size and SHA-256 from the already verified
            // document; its own signature is then fetched by swapping the path's extension to
            // .sig.
            string package = await VerifiedDownload.GetAsync(
                _repository,
                document.PackagePath,
                temporaryUpdater,
                document.Size,
                document.Sha256,
                TransferProgress,
                OperationProgress,
                cancellationToken);
            string packageSignaturePath =
                await DownloadFreshAsync(Path.ChangeExtension(document.PackagePath, ".sig"), temporaryUpdater,
                    cancellationToken);
            byte[] packageSignature = await File.ReadAllBytesAsync(packageSignaturePath, cancellationToken);
            // Ties document, package and both signatures together against the current high-water
            // mark before anything is started; the updater repeats this check after the parent
            // exits.
            await LauncherUpdateVerifier.VerifyAsync(
                documentBytes,
                documentSignature,
                package,
                packageSignature,
                publicKey,
                state.HighestLauncherBuild,
                CurrentUpdaterBuild,
                cancellationToken);

            string copiedUpdater = Path.Combine(temporaryUpdater, "MelnoTor.exe");
            // The directory was just created with a new GUID, so no file should exist; if one did,
            // File.Copy throws and the catch removes the directory.
            File.Copy(currentExecutable, copiedUpdater, overwrite: false);
            ProcessStartInfo start = new(copiedUpdater)
            {
                UseShellExecute = false,
                WorkingDirectory = temporaryUpdater,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The switch followed by name/value pairs is the contract parsed by
            // SelfUpdaterMode.Required, which wants each name exactly once and a value not
            // starting with two dashes; ArgumentList quotes each entry, so paths with spaces
            // survive.
            start.ArgumentList.Add(SelfUpdaterMode.Switch);
            Add(start, "--wait-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            Add(start, "--document", documentPath);
            Add(start, "--document-signature", documentSignaturePath);
            Add(start, "--package", package);
            Add(start, "--package-signature", packageSignaturePath);
            Add(start, "--target-executable", currentExecutable);
            Add(start, "--highest-build", state.HighestLauncherBuild.ToString(CultureInfo.InvariantCulture));
            if (Process.Start(start) is null)
                throw new InvalidOperationException("Temporäre Launcher-Selbstkopie konnte nicht gestartet werden.");
        }
        catch
        {
            // Any failure removes the temp folder with its downloads; deletion errors are
            // swallowed so the original exception is rethrown unchanged.
            try { Directory.Delete(temporaryUpdater, recursive: true); } catch { /* Fehlerpfad behält die echte Diagnose. */ }
            throw;
        }
        // On success the temp folder is left in place, since the started updater reads its files
        // from it.
        _log.Write($"Signiertes Launcher-Update Build {document.BuildNumber} wird angewendet.");
        return true;
    }

    private async Task<string> DownloadFreshAsync(string remotePath, string directory, CancellationToken cancellationToken)
    {
        // The local name is the SHA-256 of the remote path plus .fresh, giving each remote object
        // its own name in the directory; an existing copy is deleted first so a stale download is
        // never reused.
        string localName = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(remotePath)) + ".fresh";
        string path = Path.Combine(directory, localName);
        if (File.Exists(path)) File.Delete(path);
        await _repository.DownloadAsync(remotePath, path, progress: TransferProgress, cancellationToken: cancellationToken);
        return path;
    }

    private static void Add(ProcessStartInfo start, string name, string value)
    {
        start.ArgumentList.Add(name);
        start.ArgumentList.Add(value);
    }
}
