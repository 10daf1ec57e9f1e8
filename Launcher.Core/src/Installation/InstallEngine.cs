/*
 * Installs, patches, repairs and rolls back a modpack inside a launcher profile, using a journal
 * file and per-change rollback directories so that an interrupted change can be undone. Installs
 * and patches follow the same path: validate the manifests, refuse while the game runs, recover
 * any leftover journal, download and verify the archive, extract it to a fresh staging directory,
 * and check the extracted set against the manifest. They then record a Prepared journal, back up
 * the affected files, record RollbackCaptured, move the new files in, and record Applying.
 * CommitVerifiedAsync then saves the state file and removes the journal. RecoverIfNeededAsync and
 * RollbackAsync both replay a verified rollback bundle through RestoreRollbackAsync.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.Core.Installation;

/// <summary>
/// Each public entry point checks on its own that the game is not running and that the profile
/// holds no reparse points before it writes anything, and repeats the game check before each stage
/// that changes files.
/// </summary>
public sealed class InstallEngine
{
    private readonly LauncherPaths paths;
    private readonly LauncherSettings settings;
    private readonly IRepositoryReader repository;
    /// <summary>
    /// When null, EnsureGameNotRunning looks for the game processes by name instead of calling this
    /// delegate.
    /// </summary>
    private readonly Func<bool>? isGameRunning;
    /// <summary>
    /// CaptureRollbackAsync writes this file into each rollback directory, and
    /// ReadAndVerifyRollbackAsync requires it there, so a directory without it cannot be restored.
    /// </summary>
    private const string RollbackMetadataFileName = "rollback.json";

    public InstallEngine(LauncherPaths paths, LauncherSettings settings, IRepositoryReader repository, Func<bool>? isGameRunning = null)
    {
        this.paths = paths; this.settings = settings; this.repository = repository; this.isGameRunning = isGameRunning;
    }

    /// <summary>
    /// Finishes or undoes a change that a previous run left in its journal, and returns at once
    /// when no journal file exists. Committed means the state is already saved, so only the journal
    /// goes. Prepared means the install and patch flows have not yet touched the profile, so the
    /// partial backup is thrown away. Any later phase restores the profile from the rollback
    /// bundle.
    /// </summary>
    public async Task RecoverIfNeededAsync(CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        if (!File.Exists(paths.JournalFile)) return;
        // Reparse points are rejected before any delete or copy, so a link placed in the profile
        // or rollback tree cannot redirect these writes elsewhere.
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        FileSystemSafety.RejectReparsePoints(paths.Rollback);
        EnsureGameNotRunning();
        var journal = await JsonFiles.ReadAsync<UpdateJournal>(paths.JournalFile, cancellationToken);
        if (journal.Phase == JournalPhase.Committed) { File.Delete(paths.JournalFile); return; }
        // The directory named in the journal must lie under the rollback root, or this throws
        // before anything is deleted.
        var rollbackDirectory = ResolveRollbackDirectory(journal.RollbackDirectory);
        if (journal.Phase == JournalPhase.Prepared)
        {
            // In the Prepared phase the backup copy may be incomplete and has no verified
            // metadata, so it is deleted rather than used.
            if (Directory.Exists(rollbackDirectory)) Directory.Delete(rollbackDirectory, true);
            File.Delete(paths.JournalFile);
            return;
        }
        // Passing the journal's transaction id makes a rollback.json from some other change fail
        // verification.
        var bundle = await ReadAndVerifyRollbackAsync(rollbackDirectory, journal.TransactionId, cancellationToken);
        EnsureJournalMatchesBundle(journal, bundle);
        await RestoreRollbackAsync(bundle, rollbackDirectory, cancellationToken);
        // The journal is deleted last. If the restore is interrupted, the journal is still there
        // and the next call repeats the restore, which is possible because restoring only copies
        // and deletes files.
        Directory.Delete(rollbackDirectory, true);
        File.Delete(paths.JournalFile);
    }

    /// <summary>
    /// Replaces the whole mods tree with the contents of the manifest's bootstrap archive. It works
    /// whether or not a pack is installed; with no recorded version the journal's FromVersion is
    /// "-".
    /// </summary>
    public async Task InstallBootstrapAsync(
        PackManifest manifest,
        IProgress<TransferProgress>? progress = null,
        IProgress<OperationProgress>? operationProgress = null,
        CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(manifest);
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        // Any unfinished earlier change is resolved first, because the journal written below would
        // overwrite its record.
        await RecoverIfNeededAsync(cancellationToken);
        var archive = await VerifiedDownload.GetAsync(repository, manifest.Bootstrap.Path, paths.Downloads, manifest.Bootstrap.Size, manifest.Bootstrap.Sha256, progress, operationProgress, cancellationToken);
        // A new GUID per call gives every attempt its own staging directory, and the finally block
        // removes it whatever the outcome.
        var transaction = Path.Combine(paths.Staging, "bootstrap-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        try
        {
            await SafeArchive.ExtractAsync(archive, transaction, settings.MaximumArchiveExpandedBytes, settings.MaximumArchiveEntries, operationProgress, cancellationToken);
            // Extracted paths are put into canonical form with SafePaths.CanonicalRelative and
            // compared case-insensitively. An archive with one file too many or one file missing
            // fails here, before any hashing.
            var extracted = Directory.EnumerateFiles(transaction, "*", SearchOption.AllDirectories).Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(transaction, path))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var expected = manifest.Files.Select(file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!extracted.SetEquals(expected)) throw new InvalidDataException("Bootstrap enthält nicht exakt die im Manifest geführten Dateien.");
            operationProgress?.Report(new OperationProgress("Entpackte Modpack-Dateien werden geprüft", 0, manifest.Files.Count, OperationProgressUnit.Files));
            // A file whose content differs from its manifest entry aborts the install while the
            // profile is still unchanged.
            var verification = await InstallationVerifier.VerifyAsync(transaction, manifest, cancellationToken: cancellationToken, progress: MapFileProgress("Entpackte Modpack-Dateien werden geprüft", operationProgress));
            if (verification.Differences.Count > 0) throw new InvalidDataException("Bootstrap-Inhalt stimmt nicht mit dem Manifest überein.");

            EnsureGameNotRunning();
            var rollback = CreateRollbackDirectory(manifest.PackVersion);
            // Every file under the current mods tree, taken relative to the profile so it has the
            // same form as the manifest paths, is recorded as replaced, including files the
            // manifest no longer lists.
            var oldManaged = Directory.Exists(paths.Mods) ? Directory.EnumerateFiles(paths.Mods, "*", SearchOption.AllDirectories).Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(paths.Profile, path))).ToArray() : [];
            var oldManagedSet = oldManaged.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Manifest files that do not exist yet are recorded as created, so a restore deletes
            // them instead of trying to bring back a backup.
            var created = manifest.Files.Select(file => file.RelativePath).Where(path => !oldManagedSet.Contains(path)).ToArray();
            var journal = new UpdateJournal
            {
                TransactionId = Guid.NewGuid(),
                FromVersion = ReadState().InstalledPackVersion ?? "-",
                ToVersion = manifest.PackVersion,
                Phase = JournalPhase.Prepared,
                RollbackDirectory = rollback,
                ReplacedPaths = oldManaged,
                CreatedPaths = created
            };
            // The Prepared journal is written before any backup is copied, so a crash during the
            // copy is undone by discarding the partial rollback directory.
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal, cancellationToken);
            // CaptureRollbackAsync looks up each backup at its profile-relative path inside the
            // rollback directory, so this copy has to mirror the profile layout under the rollback
            // directory.
            if (Directory.Exists(paths.Mods)) CopyTree(paths.Mods, Path.Combine(rollback, "mods"));
            // Only after every backup matches the live file's size and hash, and the bundle
            // metadata has been written, does the journal move on to RollbackCaptured.
            await CaptureRollbackAsync(journal, operationProgress, cancellationToken);
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.RollbackCaptured }, cancellationToken);

            EnsureGameNotRunning();
            operationProgress?.Report(new OperationProgress("Modpack wird aktiviert", 0, 1, OperationProgressUnit.Steps));
            // If the process stops between this delete and the move, the profile has no mods. The
            // journal already reads RollbackCaptured, so recovery restores the backed-up tree.
            if (Directory.Exists(paths.Mods)) Directory.Delete(paths.Mods, true);
            Directory.Move(Path.Combine(transaction, "mods"), paths.Mods);
            operationProgress?.Report(new OperationProgress("Modpack wird aktiviert", 1, 1, OperationProgressUnit.Steps));
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Applying }, cancellationToken);
            // Commits the new state with the manifest's file list.
            await CommitVerifiedAsync(manifest, journal, operationProgress, cancellationToken);
        }
        finally
        { if (Directory.Exists(transaction)) Directory.Delete(transaction, true); if (File.Exists(archive)) File.Delete(archive); }
    }

    /// <summary>
    /// Applies one to five patch manifests in order, each starting from the pack version the one
    /// before it produced. For example, with 1.0 installed, the chain [1.1 from 1.0, 1.2 from 1.1]
    /// applies both steps. Each step commits on its own, so a failure in the second step leaves 1.1
    /// installed.
    /// </summary>
    public async Task ApplyPatchChainAsync(
        PackManifest installedManifest,
        IReadOnlyList<PackManifest> chain,
        IProgress<TransferProgress>? progress = null,
        IProgress<OperationProgress>? operationProgress = null,
        CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(installedManifest);
        foreach (var manifest in chain) JsonFiles.ValidateKnownSchema(manifest);
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        await RecoverIfNeededAsync(cancellationToken);
        // The length check runs after recovery, so an invalid chain still resolves a leftover
        // journal before it throws.
        if (chain.Count is 0 or > 5) throw new ArgumentOutOfRangeException(nameof(chain), "Eine Patchkette muss eine bis fünf Stufen enthalten.");
        var previousManifest = installedManifest;
        foreach (var manifest in chain)
        {
            // The state is read again on each pass because the previous ApplyPatchAsync call saved
            // a new InstalledPackVersion.
            var state = ReadState();
            if (!string.Equals(previousManifest.PackVersion, state.InstalledPackVersion, StringComparison.Ordinal)
                || manifest.Patch is null
                || !string.Equals(manifest.Patch.FromPackVersion, previousManifest.PackVersion, StringComparison.Ordinal))
                throw new InvalidDataException("Patchkette ist nicht lückenlos.");
            await ApplyPatchAsync(previousManifest, manifest, progress, operationProgress, cancellationToken);
            previousManifest = manifest;
        }
    }

    /// <summary>
    /// Applies a single patch step. The archive holds only new or changed files, and the patch's
    /// tombstones list the managed files that must be removed.
    /// </summary>
    private async Task ApplyPatchAsync(PackManifest previousManifest, PackManifest manifest, IProgress<TransferProgress>? progress, IProgress<OperationProgress>? operationProgress, CancellationToken cancellationToken)
    {
        var patch = manifest.Patch;
        // The null-forgiving operator relies on ApplyPatchChainAsync having rejected any manifest
        // without a Patch.
        var archive = await VerifiedDownload.GetAsync(repository, patch!.Path, paths.Downloads, patch.Size, patch.Sha256, progress, operationProgress, cancellationToken);
        var staging = Path.Combine(paths.Staging, "patch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            await SafeArchive.ExtractAsync(archive, staging, settings.MaximumArchiveExpandedBytes, settings.MaximumArchiveEntries, operationProgress, cancellationToken);
            var extracted = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(staging, path))).ToArray();
            var entriesByPath = manifest.Files.ToDictionary(file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
            var targetPaths = entriesByPath.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var previousEntries = previousManifest.Files.ToDictionary(file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
            // A file counts as changed if the previous manifest lacks it, or lists it with a
            // different size or hash. For example, a.jar with the same size and a new hash counts
            // as changed, a new b.jar counts, and an unchanged c.jar does not.
            var changed = manifest.Files.Where(file => !previousEntries.TryGetValue(file.RelativePath, out var old) || old.Size != file.Size || !Hashing.FixedTimeEqualsHex(old.Sha256, file.Sha256)).Select(file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The archive must contain exactly the changed files. A missing change or an extra
            // unchanged file both fail.
            if (!extracted.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(changed))
                throw new InvalidDataException("Patch enthält nicht exakt die laut Manifest neuen oder geänderten Dateien.");
            var verified = 0;
            operationProgress?.Report(new OperationProgress("Patch-Dateien werden geprüft", 0, extracted.Length, OperationProgressUnit.Files));
            foreach (var relative in extracted)
            {
                // This lookup cannot miss, because the set check above keeps extracted files
                // inside the changed set, which comes from this manifest.
                var entry = entriesByPath[relative];
                await Hashing.VerifyFileAsync(SafePaths.ResolveUnderRoot(staging, relative), entry.Size, entry.Sha256, cancellationToken);
                operationProgress?.Report(new OperationProgress("Patch-Dateien werden geprüft", ++verified, extracted.Length, OperationProgressUnit.Files));
            }
            var state = ReadState();
            // The recorded managed paths must equal the previous manifest's file list, so a
            // profile whose state drifted from the patch's starting point is refused.
            var currentlyManaged = state.ManagedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var installedManaged = previousEntries.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!currentlyManaged.SetEquals(installedManaged))
                throw new InvalidDataException("Lokaler Installationsstand passt nicht zum Ausgangsmanifest des Patches.");
            // Each tombstone must name a file that is managed now and absent from the new
            // manifest.
            if (patch.Tombstones.Any(path => !currentlyManaged.Contains(path) || targetPaths.Contains(path)))
                throw new InvalidDataException("Patch-Tombstone zielt nicht ausschließlich auf eine zuvor verwaltete, entfernte Datei.");
            // Tombstones must equal the files that drop out of management. For example, managed
            // {a,b,c} with target {a,c,d} requires tombstones {b}.
            if (!currentlyManaged.Except(targetPaths, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(patch.Tombstones))
                throw new InvalidDataException("Patch-Tombstones bilden die entfernten Launcher-Dateien nicht exakt ab.");

            EnsureGameNotRunning();
            var affected = extracted.Concat(patch.Tombstones).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Affected files that exist on disk are backed up as preimages. The others, including
            // a tombstone already missing on disk, become created paths that a restore only
            // deletes.
            var preimages = affected.Where(path => File.Exists(SafePaths.ResolveUnderRoot(paths.Profile, path))).ToArray();
            var created = affected.Except(preimages, StringComparer.OrdinalIgnoreCase).ToArray();
            var rollback = CreateRollbackDirectory(manifest.PackVersion);
            var journal = new UpdateJournal
            {
                TransactionId = Guid.NewGuid(), FromVersion = patch.FromPackVersion, ToVersion = manifest.PackVersion,
                Phase = JournalPhase.Prepared, RollbackDirectory = rollback, ReplacedPaths = preimages, CreatedPaths = created
            };
            // As in the bootstrap flow, Prepared is recorded before any backup copy exists.
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal, cancellationToken);
            foreach (var relative in preimages)
            {
                var source = SafePaths.ResolveUnderRoot(paths.Profile, relative);
                var destination = SafePaths.ResolveUnderRoot(rollback, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, true);
            }
            await CaptureRollbackAsync(journal, operationProgress, cancellationToken);
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.RollbackCaptured }, cancellationToken);

            EnsureGameNotRunning();
            // Tombstones are managed paths and extracted files are target paths, and these never
            // overlap, so the total equals the tombstone count plus the extracted count.
            var applyItems = affected.Length;
            var appliedFiles = 0;
            operationProgress?.Report(new OperationProgress("Patch wird angewendet", appliedFiles, applyItems, OperationProgressUnit.Files));
            // Removals run before the new files are moved in. Both happen only after the journal
            // reads RollbackCaptured.
            foreach (var relative in patch.Tombstones)
            {
                var path = SafePaths.ResolveUnderRoot(paths.Profile, relative);
                if (File.Exists(path)) File.Delete(path);
                operationProgress?.Report(new OperationProgress("Patch wird angewendet", ++appliedFiles, applyItems, OperationProgressUnit.Files));
            }
            foreach (var relative in extracted)
            {
                var source = SafePaths.ResolveUnderRoot(staging, relative);
                var destination = SafePaths.ResolveUnderRoot(paths.Profile, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Moving with overwrite replaces an existing file. The staging copy is consumed,
                // which is why the finally block only has to remove the remaining directories.
                File.Move(source, destination, true);
                operationProgress?.Report(new OperationProgress("Patch wird angewendet", ++appliedFiles, applyItems, OperationProgressUnit.Files));
            }
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Applying }, cancellationToken);
            await CommitVerifiedAsync(manifest, journal, operationProgress, cancellationToken);
        }
        finally
        { if (Directory.Exists(staging)) Directory.Delete(staging, true); if (File.Exists(archive)) File.Delete(archive); }
    }

    /// <summary>
    /// Fixes single files of the installed, damaged pack version without a journal or rollback
    /// bundle. Differences marked for removal or as unmanaged delete the local file. Every other
    /// difference fetches the manifest's published object and moves it over the local file.
    /// </summary>
    public async Task RepairAsync(
        PackManifest manifest,
        VerificationResult verification,
        IProgress<TransferProgress>? progress = null,
        IProgress<OperationProgress>? operationProgress = null,
        CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(manifest);
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        var state = ReadState();
        if (verification.Health != InstallationHealth.Damaged
            || !string.Equals(state.InstalledPackVersion, manifest.PackVersion, StringComparison.Ordinal))
            throw new InvalidOperationException("Gezielte Reparatur ist ausschließlich für die bereits installierte, beschädigte Packversion zulässig.");

        var completed = 0;
        operationProgress?.Report(new OperationProgress("Reparierte Dateien werden übernommen", 0, verification.Differences.Count, OperationProgressUnit.Files));
        foreach (var difference in verification.Differences)
        {
            if (difference.Kind is "Entfernen" or "Nicht verwaltet")
            {
                EnsureGameNotRunning();
                var localPath = SafePaths.ResolveUnderRoot(paths.Profile, difference.RelativePath);
                if (File.Exists(localPath)) File.Delete(localPath);
                operationProgress?.Report(new OperationProgress("Reparierte Dateien werden übernommen", ++completed, verification.Differences.Count, OperationProgressUnit.Files));
                continue;
            }

            // Reparaturen dürfen ausschließlich exakte, bereits veröffentlichte Manifestobjekte verwenden.
            var entry = manifest.Files.Single(file => string.Equals(file.RelativePath, difference.RelativePath, StringComparison.OrdinalIgnoreCase));
            var downloaded = await VerifiedDownload.GetAsync(repository, entry.ObjectPath, paths.Downloads, entry.Size, entry.Sha256, progress, operationProgress, cancellationToken);
            try
            {
                EnsureGameNotRunning();
                var destination = SafePaths.ResolveUnderRoot(paths.Profile, entry.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // If the move fails, the finally block deletes the downloaded file so it does not
                // stay in the downloads directory.
                File.Move(downloaded, destination, true);
                operationProgress?.Report(new OperationProgress("Reparierte Dateien werden übernommen", ++completed, verification.Differences.Count, OperationProgressUnit.Files));
            }
            finally { if (File.Exists(downloaded)) File.Delete(downloaded); }
        }
        operationProgress?.Report(new OperationProgress("Installation wird abgeschlossen", 0, 1, OperationProgressUnit.Steps));
        // The state is saved even when no differences were listed, which refreshes
        // LastVerifiedAtUtc and the managed path list.
        await SaveStateAsync(manifest, cancellationToken);
        operationProgress?.Report(new OperationProgress("Installation wird abgeschlossen", 1, 1, OperationProgressUnit.Steps));
    }

    /// <summary>
    /// Undoes the most recent committed change by restoring the newest rollback directory by
    /// creation time. No transaction id is passed, and the installed version must equal the
    /// bundle's ToVersion. For example, with 1.2 installed, a bundle from 1.1 to 1.2 brings back
    /// 1.1. The used directory is deleted afterwards, so the next call takes the next newest one.
    /// </summary>
    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        FileSystemSafety.RejectReparsePoints(paths.Rollback);
        var candidate = Directory.Exists(paths.Rollback)
            ? Directory.EnumerateDirectories(paths.Rollback).OrderByDescending(Directory.GetCreationTimeUtc).FirstOrDefault()
            : null;
        if (candidate is null) throw new InvalidOperationException("Es ist kein lokaler Rollbackstand vorhanden.");
        var bundle = await ReadAndVerifyRollbackAsync(candidate, null, cancellationToken);
        var state = ReadState();
        if (!string.Equals(state.InstalledPackVersion, bundle.ToVersion, StringComparison.Ordinal))
            throw new InvalidOperationException($"Rollbackstand gilt für Pack {bundle.ToVersion}, installiert ist aber {state.InstalledPackVersion ?? "kein Pack"}.");
        await RestoreRollbackAsync(bundle, candidate, cancellationToken);
        Directory.Delete(candidate, true);
    }

    /// <summary>
    /// Records Verified, saves the state, and records Committed before deleting the journal. A
    /// crash after the state is saved therefore leaves a Committed journal, which recovery only
    /// deletes.
    /// </summary>
    private async Task CommitVerifiedAsync(PackManifest manifest, UpdateJournal journal, IProgress<OperationProgress>? operationProgress, CancellationToken cancellationToken)
    {
        operationProgress?.Report(new OperationProgress("Installation wird abgeschlossen", 0, 1, OperationProgressUnit.Steps));
        await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Verified }, cancellationToken);
        await SaveStateAsync(manifest, cancellationToken);
        await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Committed }, cancellationToken);
        File.Delete(paths.JournalFile);
        // A change that started from no installed pack keeps no rollback directory.
        if (journal.FromVersion == "-" && Directory.Exists(journal.RollbackDirectory))
            Directory.Delete(journal.RollbackDirectory, true);
        // Only the two newest rollback directories are kept after each commit.
        TrimRollbacks();
        operationProgress?.Report(new OperationProgress("Installation wird abgeschlossen", 1, 1, OperationProgressUnit.Steps));
    }

    private LauncherState ReadState()
    {
        // A missing state file yields a default state instead of an error, while an existing file
        // must pass schema validation.
        var state = File.Exists(paths.StateFile) ? JsonFiles.Read<LauncherState>(paths.StateFile) : new LauncherState();
        JsonFiles.ValidateKnownSchema(state); return state;
    }
    private Task SaveStateAsync(PackManifest manifest, CancellationToken cancellationToken)
    {
        var old = ReadState();
        // The with expression keeps the other fields, such as the channel and build counters, and
        // replaces only the version, the managed paths and the verification time.
        return JsonFiles.WriteAtomicAsync(paths.StateFile, old with
        {
            InstalledPackVersion = manifest.PackVersion,
            ManagedPaths = manifest.Files.Select(file => file.RelativePath).ToArray(),
            LastVerifiedAtUtc = DateTimeOffset.UtcNow
        }, cancellationToken);
    }

    private string CreateRollbackDirectory(string version)
    {
        // The name is the UTC time down to milliseconds followed by "-to-" and the target version,
        // so calls in different milliseconds get distinct names.
        var directory = Path.Combine(paths.Rollback, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-to-" + version);
        Directory.CreateDirectory(directory);
        // The current state file is copied here so that a restore can bring back the previous
        // version's state.
        if (File.Exists(paths.StateFile)) File.Copy(paths.StateFile, Path.Combine(directory, "state.json"), true);
        return directory;
    }

    /// <summary>
    /// Builds the rollback metadata by hashing each live file and requiring the backup to have the
    /// same size and hash. It throws when either copy is missing, then records the size and hash of
    /// the saved state.json, if there is one.
    /// </summary>
    private async Task CaptureRollbackAsync(UpdateJournal journal, IProgress<OperationProgress>? operationProgress, CancellationToken cancellationToken)
    {
        var rollbackDirectory = ResolveRollbackDirectory(journal.RollbackDirectory);
        var files = new List<RollbackFile>(journal.ReplacedPaths.Count);
        operationProgress?.Report(new OperationProgress("Rollback-Sicherung wird geprüft", 0, journal.ReplacedPaths.Count, OperationProgressUnit.Files));
        foreach (var relative in journal.ReplacedPaths)
        {
            var source = SafePaths.ResolveUnderRoot(paths.Profile, relative);
            var backup = SafePaths.ResolveUnderRoot(rollbackDirectory, relative);
            if (!File.Exists(source) || !File.Exists(backup)) throw new InvalidDataException("Rollbackdatei fehlt: " + relative);
            var sourceInfo = new FileInfo(source);
            var hash = await Hashing.Sha256FileAsync(source, cancellationToken);
            await Hashing.VerifyFileAsync(backup, sourceInfo.Length, hash, cancellationToken);
            files.Add(new RollbackFile { RelativePath = relative, Size = sourceInfo.Length, Sha256 = hash });
            operationProgress?.Report(new OperationProgress("Rollback-Sicherung wird geprüft", files.Count, journal.ReplacedPaths.Count, OperationProgressUnit.Files));
        }

        // Both values stay null when no state file was copied, which ReadAndVerifyRollbackAsync
        // accepts only for a change from "-".
        long? stateSize = null;
        string? stateSha256 = null;
        var rollbackState = Path.Combine(rollbackDirectory, "state.json");
        if (File.Exists(rollbackState))
        {
            stateSize = new FileInfo(rollbackState).Length;
            stateSha256 = await Hashing.Sha256FileAsync(rollbackState, cancellationToken);
        }

        var bundle = new RollbackBundle
        {
            TransactionId = journal.TransactionId,
            FromVersion = journal.FromVersion,
            ToVersion = journal.ToVersion,
            Files = files,
            CreatedPaths = journal.CreatedPaths,
            PreviousStateSize = stateSize,
            PreviousStateSha256 = stateSha256
        };
        await JsonFiles.WriteAtomicAsync(Path.Combine(rollbackDirectory, RollbackMetadataFileName), bundle, cancellationToken);
    }

    /// <summary>
    /// Wraps file-count progress tuples as OperationProgress under the given activity text, or
    /// returns null when no listener was passed.
    /// </summary>
    private static IProgress<(int Completed, int Total)>? MapFileProgress(string activity, IProgress<OperationProgress>? operationProgress)
    {
        return operationProgress is null
            ? null
            : new InlineProgress<(int Completed, int Total)>(value => operationProgress.Report(new OperationProgress(activity, value.Completed, value.Total, OperationProgressUnit.Files)));
    }

    /// <summary>
    /// Loads and checks a rollback bundle before anything is restored from it. It confines the
    /// directory to the rollback root, optionally matches the transaction id, validates the paths,
    /// and verifies each backup's size and hash.
    /// </summary>
    private async Task<RollbackBundle> ReadAndVerifyRollbackAsync(string rollbackDirectory, Guid? transactionId, CancellationToken cancellationToken)
    {
        rollbackDirectory = ResolveRollbackDirectory(rollbackDirectory);
        FileSystemSafety.RejectReparsePoints(rollbackDirectory);
        var metadataPath = Path.Combine(rollbackDirectory, RollbackMetadataFileName);
        if (!File.Exists(metadataPath)) throw new InvalidDataException("Rollback-Metadaten fehlen.");
        var bundle = await JsonFiles.ReadAsync<RollbackBundle>(metadataPath, cancellationToken);
        if (transactionId is not null && bundle.TransactionId != transactionId.Value)
            throw new InvalidDataException("Rollback-Metadaten gehören nicht zum Updatejournal.");
        ValidateRollbackPaths(bundle);
        foreach (var replayItem in bundle.Files)
            await Hashing.VerifyFileAsync(SafePaths.ResolveUnderRoot(rollbackDirectory, replayItem.RelativePath), replayItem.Size, replayItem.Sha256, cancellationToken);

        var statePath = Path.Combine(rollbackDirectory, "state.json");
        // The state metadata allows three cases. Size and hash together require a matching
        // state.json whose version equals FromVersion, where "-" means null. A half-filled record,
        // or a state file without a record, is rejected. With no record and no file, the bundle is
        // accepted only when FromVersion is "-".
        if (bundle.PreviousStateSize is not null && bundle.PreviousStateSha256 is not null)
        {
            await Hashing.VerifyFileAsync(statePath, bundle.PreviousStateSize.Value, bundle.PreviousStateSha256, cancellationToken);
            var previousState = await JsonFiles.ReadAsync<LauncherState>(statePath, cancellationToken);
            JsonFiles.ValidateKnownSchema(previousState);
            var expectedVersion = bundle.FromVersion == "-" ? null : bundle.FromVersion;
            if (!string.Equals(previousState.InstalledPackVersion, expectedVersion, StringComparison.Ordinal))
                throw new InvalidDataException("Rollback-Zustand gehört nicht zur angegebenen Vorgängerversion.");
        }
        else if (bundle.PreviousStateSize is not null || bundle.PreviousStateSha256 is not null || File.Exists(statePath))
        {
            throw new InvalidDataException("Rollback-Zustandsmetadaten sind unvollständig.");
        }
        else if (bundle.FromVersion != "-")
        {
            throw new InvalidDataException("Rollback-Zustand für die Vorgängerversion fehlt.");
        }
        return bundle;
    }

    /// <summary>
    /// Requires a non-empty transaction id and valid versions, where FromVersion may be "-". Every
    /// path must already be canonical, start with "mods/", and appear once case-insensitively
    /// within its list, and no path may be both replayed and removed. Sizes must not be negative
    /// and hashes must be 64 hex characters.
    /// </summary>
    private static void ValidateRollbackPaths(RollbackBundle bundle)
    {
        if (bundle.TransactionId == Guid.Empty
            || (bundle.FromVersion != "-" && !DocumentValidation.IsValidPackVersion(bundle.FromVersion))
            || !DocumentValidation.IsValidPackVersion(bundle.ToVersion))
            throw new InvalidDataException("Rollback-Metadaten enthalten ungültige Versions- oder Transaktionsangaben.");

        var replayed = bundle.Files.Select(file => (File: file, Canonical: SafePaths.CanonicalRelative(file.RelativePath))).ToArray();
        var removed = bundle.CreatedPaths.Select(path => (Path: path, Canonical: SafePaths.CanonicalRelative(path))).ToArray();
        if (replayed.Any(item => !string.Equals(item.File.RelativePath, item.Canonical, StringComparison.Ordinal)
                || item.File.Size < 0
                || !IsSha256(item.File.Sha256))
            || removed.Any(item => !string.Equals(item.Path, item.Canonical, StringComparison.Ordinal))
            || replayed.Select(item => item.Canonical).Concat(removed.Select(item => item.Canonical)).Any(path => !path.StartsWith("mods/", StringComparison.Ordinal))
            || replayed.Select(item => item.Canonical).Distinct(StringComparer.OrdinalIgnoreCase).Count() != replayed.Length
            || removed.Select(item => item.Canonical).Distinct(StringComparer.OrdinalIgnoreCase).Count() != removed.Length
            || replayed.Select(item => item.Canonical).Intersect(removed.Select(item => item.Canonical), StringComparer.OrdinalIgnoreCase).Any())
            throw new InvalidDataException("Rollback-Metadaten enthalten kollidierende Pfade.");
    }

    private static bool IsSha256(string value)
    {
        // Length 64 alone is not enough: non-hex text makes FromHexString throw FormatException,
        // which is reported as false.
        if (value.Length != 64) return false;
        try { return Convert.FromHexString(value).Length == 32; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The versions must match ordinally, and the replaced and created path sets must match
    /// case-insensitively, so a bundle that verifies correctly still cannot be replayed against a
    /// different journal.
    /// </summary>
    private static void EnsureJournalMatchesBundle(UpdateJournal journal, RollbackBundle bundle)
    {
        if (!string.Equals(journal.FromVersion, bundle.FromVersion, StringComparison.Ordinal)
            || !string.Equals(journal.ToVersion, bundle.ToVersion, StringComparison.Ordinal)
            || !journal.ReplacedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(bundle.Files.Select(file => file.RelativePath))
            || !journal.CreatedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(bundle.CreatedPaths))
            throw new InvalidDataException("Rollback-Metadaten stimmen nicht mit dem Updatejournal überein.");
    }

    /// <summary>
    /// Deletes created files, then copies the backups over the profile. Copying keeps the bundle
    /// intact until the caller deletes it, so an interrupted restore can run again.
    /// </summary>
    private async Task RestoreRollbackAsync(RollbackBundle bundle, string rollbackDirectory, CancellationToken cancellationToken)
    {
        // An unreadable current state must not block the restore, so it falls back to default
        // counters.
        var current = TryReadState();
        foreach (var relative in bundle.CreatedPaths)
        {
            var path = SafePaths.ResolveUnderRoot(paths.Profile, relative);
            if (File.Exists(path)) File.Delete(path);
        }
        foreach (var replayItem in bundle.Files)
        {
            var backup = SafePaths.ResolveUnderRoot(rollbackDirectory, replayItem.RelativePath);
            var destination = SafePaths.ResolveUnderRoot(paths.Profile, replayItem.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(backup, destination, true);
        }

        var rollbackState = Path.Combine(rollbackDirectory, "state.json");
        if (bundle.PreviousStateSize is not null)
        {
            var previous = await JsonFiles.ReadAsync<LauncherState>(rollbackState, cancellationToken);
            // The counters never go backwards. For example, a saved LastChannelSequence of 7 and a
            // current one of 9 restore as 9.
            previous = previous with
            {
                LastChannelSequence = Math.Max(previous.LastChannelSequence, current.LastChannelSequence),
                HighestLauncherBuild = Math.Max(previous.HighestLauncherBuild, current.HighestLauncherBuild)
            };
            await JsonFiles.WriteAtomicAsync(paths.StateFile, previous, cancellationToken);
        }
        else if (bundle.FromVersion == "-")
        {
            if (current.LastChannelSequence > 0 || current.HighestLauncherBuild > 0)
                await JsonFiles.WriteAtomicAsync(paths.StateFile, new LauncherState
                {
                    LastChannelSequence = current.LastChannelSequence,
                    HighestLauncherBuild = current.HighestLauncherBuild
                }, cancellationToken);
            else if (File.Exists(paths.StateFile))
                File.Delete(paths.StateFile);
        }
    }

    private LauncherState TryReadState()
    {
        // Any failure, including a schema error, yields a fresh default state.
        try { return ReadState(); }
        catch { return new LauncherState(); }
    }

    private string ResolveRollbackDirectory(string rollbackDirectory)
    {
        // The trailing separator stops a sibling such as "rollbackX" from matching the root
        // "rollback" as a prefix. The root itself also fails, because its trimmed full path lacks
        // the trailing separator. The comparison ignores case.
        var rollbackRoot = Path.GetFullPath(paths.Rollback).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var resolved = Path.GetFullPath(rollbackDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!resolved.StartsWith(rollbackRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Rollbackpfad liegt außerhalb des Launcher-Verzeichnisses.");
        return resolved;
    }

    private void TrimRollbacks()
    {
        // Directories are sorted newest first by creation time, and all but the first two are
        // deleted.
        var old = Directory.EnumerateDirectories(paths.Rollback).OrderByDescending(Directory.GetCreationTimeUtc).Skip(2);
        foreach (var directory in old) Directory.Delete(directory, true);
    }
    private static void CopyTree(string source, string destination)
    {
        // Directories are created first so that empty ones are copied too. Files then overwrite
        // anything already at the target.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) { var target = Path.Combine(destination, Path.GetRelativePath(source, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target, true); }
    }
    private void EnsureGameNotRunning()
    {
        // A supplied delegate decides on its own. Otherwise the check looks for either of the two
        // named game processes.
        if (isGameRunning?.Invoke() == true || (isGameRunning is null && (Process.GetProcessesByName("ProjectZomboid64").Length > 0 || Process.GetProcessesByName("ProjectZomboid32").Length > 0)))
            throw new InvalidOperationException("Project Zomboid läuft. Update, Reparatur und Rollback sind blockiert.");
    }
    /// <summary>
    /// Calls the callback at once on the reporting thread, whereas Progress&lt;T&gt; posts each
    /// report to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> callback) : IProgress<T>
    {
        public void Report(T value) => callback(value);
    }
}
