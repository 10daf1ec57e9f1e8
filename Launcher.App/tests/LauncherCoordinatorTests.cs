/*
 * Drives LauncherCoordinator end to end against a TestRepository, which supplies the folders, the
 * published releases and the transport, and is disposed after each test. Every coordinator gets
 * the test's Steam folder, so the registry is never read, and InstalledAsync installs release 1.0
 * from nothing as the common start. The tests cover patching, damage and repair, rollback, the
 * game start with its arguments and events, the diagnostics archive and the refusals.
 */
using System.IO.Compression;
using Launcher.App.Services;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Tests;

namespace Launcher.App.Tests;

public sealed class LauncherCoordinatorTests : IDisposable
{
    private static readonly Dictionary<string, string> V1 = new() { ["mods/a.txt"] = "alpha", ["mods/b.txt"] = "bravo" };
    /// <summary>
    /// From V1 to V2, a.txt changes, b.txt goes and c.txt appears, so the upgrade has to change,
    /// remove and add files.
    /// </summary>
    private static readonly Dictionary<string, string> V2 = new() { ["mods/a.txt"] = "alpha 2", ["mods/c.txt"] = "charlie" };
    private readonly TestRepository repository = new();
    /// <summary>
    /// Port 16262 differs from the default 16261, so the expected argument proves the setting is
    /// used.
    /// </summary>
    private readonly LauncherSettings settings = new() { GameServerHost = "play.example", GameServerPort = 16262 };

    private string Steam => Path.Combine(repository.Folder, "Steam");

    private LauncherCoordinator Coordinator() =>
        new(repository.Paths, settings, new AppLog(Path.Combine(repository.Paths.Root, LauncherCoordinator.LogFileName)), repository.Transport, Steam);

    private Task PublishChannelAsync(long sequence, string version) =>
        JsonFiles.WriteAtomicAsync(Path.Combine(repository.RepositoryFolder, "channel.json"), new PackChannel { Sequence = sequence, PackVersion = version });

    private async Task<LauncherCoordinator> InstalledAsync(string? gameBuild = null)
    {
        // No version is installed yet, so the update takes the bootstrap path; channel sequence 1
        // is recorded.
        await PublishChannelAsync(1, (await repository.PublishAsync("1.0", V1, gameBuild: gameBuild)).PackVersion);
        var coordinator = Coordinator();
        await coordinator.UpdateAsync();
        return coordinator;
    }

    [Fact]
    public async Task UpdateInstallsFromNothingThenPatchesToTheNewerVersion()
    {
        var coordinator = await InstalledAsync();
        Assert.Equal(V1, repository.ReadMods());
        Assert.Equal(InstallationHealth.Complete, coordinator.Current.Health);

        var v2 = await repository.PublishAsync("2.0", V2, JsonFiles.Read<PackManifest>(Path.Combine(repository.RepositoryFolder, "releases/1.0/manifest.json")));
        await PublishChannelAsync(2, "2.0");
        Assert.Equal(InstallationHealth.UpdateAvailable, (await coordinator.RefreshAsync()).Health);
        // Without the newer bootstrap, only the patch can get there.
        File.Delete(Path.Combine(repository.RepositoryFolder, v2.Bootstrap.Path));
        await coordinator.UpdateAsync();

        Assert.Equal(V2, repository.ReadMods());
        // ExactBuild holds although this test sets up no Steam folder, which only a manifest
        // without GameBuild allows.
        Assert.Equal(new LauncherSnapshot { Health = InstallationHealth.Complete, ExactBuild = true, InstalledPackVersion = "2.0", LatestPackVersion = "2.0" }, coordinator.Current);
        Assert.Equal(2, repository.ReadState().LastChannelSequence);
    }

    [Fact]
    public async Task RefreshFindsAChangedFileDamagedAndRepairMendsIt()
    {
        var coordinator = await InstalledAsync();
        // Changing one file's content must be caught by the verifier, so the refresh reports
        // Damaged.
        File.WriteAllText(Path.Combine(repository.Paths.Mods, "a.txt"), "tampered");

        Assert.Equal(InstallationHealth.Damaged, (await coordinator.RefreshAsync()).Health);
        await coordinator.RepairAsync();

        Assert.Equal(InstallationHealth.Complete, coordinator.Current.Health);
        Assert.Equal(V1, repository.ReadMods());
    }

    [Fact]
    public async Task RollbackReturnsToTheEarlierVersion()
    {
        var coordinator = await InstalledAsync();
        await repository.PublishAsync("2.0", V2, JsonFiles.Read<PackManifest>(Path.Combine(repository.RepositoryFolder, "releases/1.0/manifest.json")));
        await PublishChannelAsync(2, "2.0");
        await coordinator.UpdateAsync();

        await coordinator.RollbackAsync();

        Assert.Equal(V1, repository.ReadMods());
        Assert.Equal("1.0", coordinator.Current.InstalledPackVersion);
        // The channel still names 2.0, so the restored 1.0 reports UpdateAvailable.
        Assert.Equal(InstallationHealth.UpdateAvailable, coordinator.Current.Health);
    }

    [Fact]
    public async Task StartPackWithJoinStartsSteamAndTheGameInTheProfile()
    {
        // Steam with a second library that holds the game, build 4242.
        var library = Path.Combine(repository.Folder, "Library");
        var game = Path.Combine(library, "steamapps", "common", "ProjectZomboid");
        Directory.CreateDirectory(Path.Combine(Steam, "steamapps"));
        Directory.CreateDirectory(game);
        // The library path is written without doubled backslashes; KeyValues keeps a lone
        // backslash together with the character after it, so a Windows path reads back unchanged.
        File.WriteAllText(Path.Combine(Steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        // The Steam folder itself has no appmanifest, so FindGame has to reach the game through
        // the second library.
        File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_108600.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"108600\"\n\t\"installdir\"\t\t\"ProjectZomboid\"\n\t\"buildid\"\t\t\"4242\"\n}\n");
        // The assertions below read <name>.args files next to these stubs to see how each was
        // started.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "steam.exe"), Path.Combine(Steam, "steam.exe"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "ProjectZomboid64.exe"), Path.Combine(game, "ProjectZomboid64.exe"));
        // The release names build 4242, the same as the appmanifest, so the start sees ExactBuild
        // true.
        var coordinator = await InstalledAsync(gameBuild: "4242");
        var changes = new List<bool>();
        var exited = new TaskCompletionSource();
        // Every event is recorded in order; the first exit completes the wait below.
        coordinator.GameProcessChanged += (_, change) => { changes.Add(change.IsRunning); if (!change.IsRunning) exited.TrySetResult(); };

        await coordinator.StartPackAsync(join: true, new GamePerformanceSettings { MaximumMemoryMegabytes = 3072 });
        Assert.True(coordinator.IsGameRunning);
        // Up to 30 seconds for the stub to exit and the Exited event to arrive.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(coordinator.Current.ExactBuild);
        Assert.Equal([true, false], changes);
        // The expected order is the cache folder, then the join pair, then the memory limit.
        Assert.Equal(["-cachedir=" + repository.Paths.Profile, "+connect", "play.example:16262", "-Xmx3072m"],
            File.ReadAllLines(Path.Combine(game, "ProjectZomboid64.exe.args")));
        // Steam's stub ran, which StartGame does only when no steam process is found.
        Assert.True(File.Exists(Path.Combine(Steam, "steam.exe.args")));
    }

    [Fact]
    public async Task DiagnosticsHoldStateAndGameLogWithTheUserFolderRedacted()
    {
        var coordinator = await InstalledAsync();
        var userFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The console log holds the user's folder, which the export must replace with
        // %USERPROFILE%.
        File.WriteAllText(Path.Combine(repository.Paths.Profile, "console.txt"), $"LOG  : loading {userFolder}/Zomboid/mods");
        var destination = Path.Combine(repository.Folder, "diagnostics.zip");

        await coordinator.ExportDiagnosticsAsync(destination);

        using var zip = ZipFile.OpenRead(destination);
        Assert.NotNull(zip.GetEntry("state.json"));
        var console = new StreamReader(zip.GetEntry("console.txt")!.Open()).ReadToEnd();
        Assert.DoesNotContain(userFolder, console);
        Assert.Contains("%USERPROFILE%/Zomboid/mods", console);
    }

    [Fact]
    public async Task ReplayedChannelAndStartWithoutPackAreRefused()
    {
        var coordinator = Coordinator();
        // Nothing is installed yet, so the start is refused before any download.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.StartPackAsync(false, new GamePerformanceSettings()));

        // The update records sequence 5, so republishing with 4 below makes the next refresh
        // throw.
        await PublishChannelAsync(5, (await repository.PublishAsync("1.0", V1)).PackVersion);
        await coordinator.UpdateAsync();
        await PublishChannelAsync(4, "1.0");
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.RefreshAsync());
    }

    public void Dispose() => repository.Dispose();
}
