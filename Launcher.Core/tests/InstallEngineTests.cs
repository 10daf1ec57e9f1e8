/*
 * Drives InstallEngine end to end against a TestRepository. Each test publishes releases built
 * from the V1, V2 and V3 file sets and installs one through the engine, then compares the files
 * under mods/ and the saved state with the expected set. The tests cover first install, a two-step
 * patch chain, repair after verification, rollback, recovery from a journal left by an interrupted
 * patch, and refusal of a chain with a gap. Each test owns its repository, which deletes its temp
 * folder on dispose.
 */
using Launcher.Core.Contracts;
using Launcher.Core.Installation;

namespace Launcher.Core.Tests;

public sealed class InstallEngineTests
{
    private static readonly Dictionary<string, string> V1 = new()
    {
        ["mods/a.txt"] = "alpha", ["mods/sub/b.txt"] = "bravo", ["mods/c.txt"] = "charlie"
    };
    // 2.0 changes a and adds d; 3.0 drops c.
    private static readonly Dictionary<string, string> V2 = new(V1) { ["mods/a.txt"] = "alpha 2", ["mods/d.txt"] = "delta" };
    /// <summary>
    /// Worked sets: V1 holds a, sub/b and c, and V2 holds a changed a, b, c and a new d. V3 drops
    /// c, leaving a, b and d, so the 2.0 to 3.0 patch zip carries no files and c is its one
    /// tombstone.
    /// </summary>
    private static readonly Dictionary<string, string> V3 = V2.Where(file => file.Key != "mods/c.txt").ToDictionary();

    /// <summary>
    /// The running-game check defaults to never true, so in these tests only the recovery test's
    /// engine stops partway.
    /// </summary>
    private static InstallEngine Engine(TestRepository repository, Func<bool>? isGameRunning = null) =>
        new(repository.Paths, new LauncherSettings(), repository.Transport, isGameRunning ?? (() => false));

    /// <summary>Publishes 1.0, 2.0 and 3.0, each patching the one before, and installs 1.0.</summary>
    private static async Task<(InstallEngine, PackManifest, PackManifest, PackManifest)> ReleasesWithFirstInstalledAsync(TestRepository repository)
    {
        // Each later release gets a patch against the manifest passed as its predecessor, so v3's
        // patch starts from 2.0, not 1.0.
        var v1 = await repository.PublishAsync("1.0", V1);
        var v2 = await repository.PublishAsync("2.0", V2, v1);
        var v3 = await repository.PublishAsync("3.0", V3, v2);
        var engine = Engine(repository);
        await engine.InstallBootstrapAsync(v1);
        return (engine, v1, v2, v3);
    }

    [Fact]
    public async Task FirstInstallLeavesExactlyTheManifestFilesAndRecordsTheState()
    {
        using var repository = new TestRepository();
        var v1 = await repository.PublishAsync("1.0", V1);
        // A file that no manifest lists is placed in mods/ first, and the exact equality below
        // shows the bootstrap install removed it.
        Directory.CreateDirectory(repository.Paths.Mods);
        File.WriteAllText(Path.Combine(repository.Paths.Mods, "stale.txt"), "old");

        await Engine(repository).InstallBootstrapAsync(v1);

        Assert.Equal(V1, repository.ReadMods());
        var state = repository.ReadState();
        Assert.Equal("1.0", state.InstalledPackVersion);
        Assert.Equal(V1.Keys.Order(), state.ManagedPaths.Order());
        // After a successful install no journal may remain, since the recovery test relies on its
        // presence to mark an unfinished patch.
        Assert.False(File.Exists(repository.Paths.JournalFile));
    }

    [Fact]
    public async Task PatchChainOfTwoStepsChangesAddsAndRemovesFiles()
    {
        using var repository = new TestRepository();
        var (engine, v1, v2, v3) = await ReleasesWithFirstInstalledAsync(repository);

        // The chain goes from 1.0 to 2.0 and then from 2.0 to 3.0, and the final state must list
        // exactly V3's three paths.
        await engine.ApplyPatchChainAsync(v1, [v2, v3]);

        Assert.Equal(V3, repository.ReadMods());
        Assert.Equal("3.0", repository.ReadState().InstalledPackVersion);
        Assert.Equal(V3.Keys.Order(), repository.ReadState().ManagedPaths.Order());
    }

    [Fact]
    public async Task RepairFindsAndMendsChangedMissingAndUnmanagedFilesFromTheirObjects()
    {
        using var repository = new TestRepository();
        var v1 = await repository.PublishAsync("1.0", V1);
        var engine = Engine(repository);
        await engine.InstallBootstrapAsync(v1);
        // Three kinds of damage follow: changed content, a deleted managed file and an added file
        // no manifest lists.
        File.WriteAllText(Path.Combine(repository.Paths.Mods, "a.txt"), "tampered");
        File.Delete(Path.Combine(repository.Paths.Mods, "sub", "b.txt"));
        File.WriteAllText(Path.Combine(repository.Paths.Mods, "extra.txt"), "extra");
        // Without the bootstrap, only the single-file objects can mend the files.
        File.Delete(Path.Combine(repository.RepositoryFolder, v1.Bootstrap.Path));

        // Verification reports one difference per damaged path, and the kind strings asserted
        // below are compared after sorting by path.
        var verification = await InstallationVerifier.VerifyAsync(repository.Paths.Profile, v1);
        Assert.Equal(InstallationHealth.Damaged, verification.Health);
        Assert.Equal(
            [("mods/a.txt", "Abweichend"), ("mods/extra.txt", "Nicht verwaltet"), ("mods/sub/b.txt", "Fehlt")],
            verification.Differences.Select(difference => (difference.RelativePath, difference.Kind)).Order());

        // Repair is given the earlier verification result, and a second verification afterwards
        // must report Complete.
        await engine.RepairAsync(v1, verification);

        Assert.Equal(V1, repository.ReadMods());
        Assert.Equal(InstallationHealth.Complete, (await InstallationVerifier.VerifyAsync(repository.Paths.Profile, v1)).Health);
    }

    [Fact]
    public async Task RollbackAfterPatchRestoresTheEarlierFilesAndState()
    {
        using var repository = new TestRepository();
        var v1 = await repository.PublishAsync("1.0", V1);
        var v2 = await repository.PublishAsync("2.0", V2, v1);
        var engine = Engine(repository);
        await engine.InstallBootstrapAsync(v1);
        await engine.ApplyPatchChainAsync(v1, [v2]);

        // Rollback is called without naming a release, yet it must bring back both V1's files and
        // the 1.0 state.
        await engine.RollbackAsync();

        Assert.Equal(V1, repository.ReadMods());
        Assert.Equal("1.0", repository.ReadState().InstalledPackVersion);
    }

    [Fact]
    public async Task RecoveryUndoesAPatchInterruptedAfterItsBackupWasCaptured()
    {
        using var repository = new TestRepository();
        var v1 = await repository.PublishAsync("1.0", V1);
        var v2 = await repository.PublishAsync("2.0", V2, v1);
        await Engine(repository).InstallBootstrapAsync(v1);
        // The raw state text is kept so the check after recovery covers the whole file, not just
        // its version.
        var stateBefore = File.ReadAllText(repository.Paths.StateFile);
        // The game "starts" as soon as the journal says the backup is captured.
        var interrupted = Engine(repository, () => File.Exists(repository.Paths.JournalFile)
            && File.ReadAllText(repository.Paths.JournalFile).Contains(nameof(JournalPhase.RollbackCaptured)));

        // The patch fails once the running-game check turns true, and the journal is left on disk.
        await Assert.ThrowsAsync<InvalidOperationException>(() => interrupted.ApplyPatchChainAsync(v1, [v2]));
        Assert.True(File.Exists(repository.Paths.JournalFile));

        // A fresh engine with no game running finds the journal, puts back V1 and the earlier
        // state, and deletes the journal.
        await Engine(repository).RecoverIfNeededAsync();

        Assert.Equal(V1, repository.ReadMods());
        Assert.Equal(stateBefore, File.ReadAllText(repository.Paths.StateFile));
        Assert.False(File.Exists(repository.Paths.JournalFile));
    }

    [Fact]
    public async Task PatchChainWithAGapIsRefused()
    {
        using var repository = new TestRepository();
        var (engine, v1, _, v3) = await ReleasesWithFirstInstalledAsync(repository);

        // v3's patch starts from 2.0, so offering it alone after 1.0 leaves a gap, and mods/ must
        // still hold V1 afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.ApplyPatchChainAsync(v1, [v3]));
        Assert.Equal(V1, repository.ReadMods());
    }
}
