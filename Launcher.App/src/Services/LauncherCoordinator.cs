/*
 * Turns the repository's channel, the release manifests and the local state into the launcher's
 * health, and runs its jobs. Status, update and repair read documents through
 * DownloadDocumentAsync, check files with InstallationVerifier, and hand installing, patching,
 * repair and rollback to a single InstallEngine. Update, repair and rollback each end in
 * RefreshAsync, which sets Current. Reading the channel records its sequence in state.json, so
 * even a refresh can write that file. Starting the game finds it through Steam's library files,
 * passes arguments one by one and reports start and exit through GameProcessChanged.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using Launcher.Core.Transport;
using Microsoft.Win32;

namespace Launcher.App.Services;

/// <summary>
/// Runs the window's jobs: status from the repository's channel and the profile, updates, repair
/// and rollback through the InstallEngine, and the game's start from its Steam install.
/// </summary>
public sealed class LauncherCoordinator : ILauncherCoordinator
{
    /// <summary>The launcher log's file name below LauncherPaths.Root.</summary>
    public const string LogFileName = "launcher.log";
    /// <summary>
    /// Used only to name the appmanifest_&lt;id&gt;.acf file looked for in each library.
    /// </summary>
    private const string GameAppId = "108600";
    // The names InstallEngine's own check looks for.
    private static readonly string[] GameProcessNames = ["ProjectZomboid64", "ProjectZomboid32"];

    private readonly LauncherPaths _paths;
    private readonly LauncherSettings _settings;
    private readonly AppLog _log;
    private readonly IRepositoryReader _repository;
    private readonly string? _steamFolder;
    private readonly InstallEngine _engine;
    /// <summary>
    /// The process last started here; IsGameRunning also counts game processes started outside this
    /// class.
    /// </summary>
    private Process? _game;

    /// <param name="steamFolder">Steam's folder; null reads SteamPath from the Windows registry.</param>
    public LauncherCoordinator(LauncherPaths paths, LauncherSettings settings, AppLog log, IRepositoryReader repository, string? steamFolder = null)
    {
        _paths = paths;
        _settings = settings;
        _log = log;
        _repository = repository;
        // An explicit folder wins, which the tests use to keep the registry out. Off Windows, or
        // when no string value is found, the folder stays null, FindGame finds nothing and every
        // start fails.
        _steamFolder = steamFolder ?? (OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
            : null);
        // The engine gets a callback rather than a flag, so it asks IsGameRunning afresh each time
        // it checks.
        _engine = new InstallEngine(paths, settings, repository, () => IsGameRunning);
    }

    public LauncherSnapshot Current { get; private set; } = new();
    /// <summary>
    /// True while the process started here has not exited, or while any process with one of the two
    /// names runs, so a game started elsewhere counts too.
    /// </summary>
    public bool IsGameRunning =>
        _game is { HasExited: false } || GameProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0);
    /// <summary>
    /// Null while the profile holds no console.txt.
    /// </summary>
    public string? LastGameLogPath => File.Exists(GameLog) ? GameLog : null;
    private string GameLog => Path.Combine(_paths.Profile, "console.txt");
    public event EventHandler<GameProcessChangedEventArgs>? GameProcessChanged;
    public IProgress<TransferProgress>? TransferProgress { get; set; }
    public IProgress<OperationProgress>? OperationProgress { get; set; }

    public async Task<LauncherSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Current is replaced only when the inspection returns; a thrown error, such as a refused
        // channel, leaves the previous snapshot in place.
        Current = await InspectAsync(cancellationToken);
        return Current;
    }

    private async Task<LauncherSnapshot> InspectAsync(CancellationToken cancellationToken)
    {
        // The order of checks decides the result: a journal left by an interrupted update wins
        // even over a missing version, and both of these cases return without touching the
        // network.
        var installed = ReadState().InstalledPackVersion;
        if (File.Exists(_paths.JournalFile))
            return new LauncherSnapshot { Health = InstallationHealth.InterruptedUpdate, InstalledPackVersion = installed };
        if (installed is null) return new LauncherSnapshot { Health = InstallationHealth.NotInstalled };
        // From here on the repository must be reachable, and ReadChannelAsync throws on a replayed
        // channel.
        var channel = await ReadChannelAsync(cancellationToken);
        var manifest = await ReadManifestAsync(installed, cancellationToken);
        var verification = await InstallationVerifier.VerifyAsync(_paths.Profile, manifest, cancellationToken: cancellationToken);
        // A manifest without GameBuild matches any build; with one, a missing game or buildid
        // gives null and counts as a mismatch, e.g. "4242" against no Steam install is false.
        var exactBuild = manifest.GameBuild is null || manifest.GameBuild == FindGame()?.BuildId;
        // Priority is Damaged, then UpdateAvailable, then WrongBuild. Any verifier result other
        // than Damaged falls through to the version and build checks, so intact files on 1.0 with
        // channel 2.0 and a foreign build report UpdateAvailable.
        var health = verification.Health == InstallationHealth.Damaged ? InstallationHealth.Damaged
            : channel.PackVersion != installed ? InstallationHealth.UpdateAvailable
            : !exactBuild ? InstallationHealth.WrongBuild
            : InstallationHealth.Complete;
        return new LauncherSnapshot { Health = health, ExactBuild = exactBuild, InstalledPackVersion = installed, LatestPackVersion = channel.PackVersion };
    }

    public async Task UpdateAsync(CancellationToken cancellationToken = default)
    {
        // An interrupted update is undone first, so the installed version read below is the real one.
        await _engine.RecoverIfNeededAsync(cancellationToken);
        // The channel is read before the state, so its sequence is checked and recorded even when
        // nothing needs installing.
        var latest = await ReadManifestAsync((await ReadChannelAsync(cancellationToken)).PackVersion, cancellationToken);
        var installed = ReadState().InstalledPackVersion;
        // Already on the channel's version: no engine call, only a fresh snapshot.
        if (installed == latest.PackVersion) { await RefreshAsync(cancellationToken); return; }
        // The chain is found by following Patch.FromPackVersion back from the newest release, five
        // steps at most; without one, the newest bootstrap replaces the pack.
        var chain = new List<PackManifest> { latest };
        // Example: installed 1.0, latest 3.0 patching from 2.0, and 2.0 patching from 1.0 gives
        // [3.0], then [2.0, 3.0], and stops because the first link starts at 1.0. The loop also
        // stops at a release without Patch or once the chain holds five manifests.
        while (installed is not null && chain[0].Patch is { } patch && patch.FromPackVersion != installed && chain.Count < 5)
            chain.Insert(0, await ReadManifestAsync(patch.FromPackVersion, cancellationToken));
        // The chain is used only when its first link starts exactly at the installed version; a
        // gap or the size limit falls back to the bootstrap.
        if (installed is not null && chain[0].Patch?.FromPackVersion == installed)
            await _engine.ApplyPatchChainAsync(await ReadManifestAsync(installed, cancellationToken), chain, TransferProgress, OperationProgress, cancellationToken);
        else
            await _engine.InstallBootstrapAsync(latest, TransferProgress, OperationProgress, cancellationToken);
        // Written only after the engine returned without throwing; "-" stands for an install from
        // nothing.
        _log.Write($"Modpack {installed ?? "-"} → {latest.PackVersion} installiert.");
        await RefreshAsync(cancellationToken);
    }

    public async Task RepairAsync(CancellationToken cancellationToken = default)
    {
        // As in UpdateAsync, an interrupted update is undone before the version is read.
        await _engine.RecoverIfNeededAsync(cancellationToken);
        // Repair needs a recorded version to compare against; with none, the job throws.
        var installed = ReadState().InstalledPackVersion ?? throw new InvalidOperationException("Es ist kein Modpack installiert.");
        var manifest = await ReadManifestAsync(installed, cancellationToken);
        var verification = await InstallationVerifier.VerifyAsync(_paths.Profile, manifest, cancellationToken: cancellationToken);
        // Only a Damaged result is repaired, with the verifier's differences handed to the engine;
        // an intact install just gets a new snapshot.
        if (verification.Health == InstallationHealth.Damaged)
        {
            await _engine.RepairAsync(manifest, verification, TransferProgress, OperationProgress, cancellationToken);
            _log.Write($"Modpack {installed} repariert: {verification.Differences.Count} Abweichungen.");
        }
        await RefreshAsync(cancellationToken);
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        // Whatever the engine restores, the refresh afterwards compares it with the channel, so
        // going back to an older version shows UpdateAvailable.
        await _engine.RollbackAsync(cancellationToken);
        _log.Write("Modpack auf den letzten Rollbackstand zurückgesetzt.");
        await RefreshAsync(cancellationToken);
    }

    public async Task StartPackAsync(bool join, GamePerformanceSettings performance, CancellationToken cancellationToken = default)
    {
        // The check uses a fresh inspection, so a start also reads the channel and verifies the
        // files; a refused channel or a failed download stops the start.
        var health = (await RefreshAsync(cancellationToken)).Health;
        // An older pack or a different game build still starts; not installed, damaged and
        // interrupted installs are refused.
        if (health is not (InstallationHealth.Complete or InstallationHealth.UpdateAvailable or InstallationHealth.WrongBuild))
            throw new InvalidOperationException("Das Modpack ist nicht vollständig installiert. Bitte zuerst aktualisieren oder reparieren.");
        // The profile is the game's cache folder, so the pack's mods never mix with the user's own.
        List<string> arguments = ["-cachedir=" + _paths.Profile];
        // Example with host play.example and port 16262: "+connect" and "play.example:16262"
        // follow the cache folder argument as two entries.
        if (join) arguments.AddRange(["+connect", $"{_settings.GameServerHost}:{_settings.GameServerPort}"]);
        // Example: 3072 becomes "-Xmx3072m", always the last argument.
        if (performance.MaximumMemoryMegabytes is { } megabytes) arguments.Add($"-Xmx{megabytes}m");
        StartGame(arguments);
    }

    /// <summary>
    /// No cache folder argument and no health check, so the game runs on its own default profile
    /// without the pack.
    /// </summary>
    public void StartLocal() => StartGame([]);

    /// <summary>
    /// Starts Steam when no Steam process runs, then the game from its Steam install.
    /// </summary>
    private void StartGame(IReadOnlyList<string> arguments)
    {
        // Looked up first, so a missing game fails before Steam is started; a found game also
        // means _steamFolder is not null for the next line.
        var game = FindGame() ?? throw new InvalidOperationException("Project Zomboid wurde in keiner Steam-Bibliothek gefunden.");
        // Steam is not waited for; disposing the Process object only frees the handle, and Steam
        // keeps running.
        if (Process.GetProcessesByName("steam").Length == 0)
            Process.Start(new ProcessStartInfo(Path.Combine(_steamFolder!, "steam.exe")) { UseShellExecute = false, WorkingDirectory = _steamFolder })?.Dispose();
        ProcessStartInfo start = new(Path.Combine(game.Folder, "ProjectZomboid64.exe")) { UseShellExecute = false, WorkingDirectory = game.Folder };
        // ArgumentList passes each entry as one argument, so a profile path with spaces is not
        // split.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start) ?? throw new InvalidOperationException("Project Zomboid konnte nicht gestartet werden.");
        // Without EnableRaisingEvents, Exited is never raised and listeners would not learn that
        // the game ended; Exited can arrive on another thread.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => GameProcessChanged?.Invoke(this, new GameProcessChangedEventArgs(false));
        _game = process;
        _log.Write("Project Zomboid gestartet: " + string.Join(' ', arguments));
        // Raised on the calling thread after the log line; the exit event comes later from the
        // handler above.
        GameProcessChanged?.Invoke(this, new GameProcessChangedEventArgs(true));
    }

    /// <summary>
    /// The game's install in one of Steam's libraries (steamapps/libraryfolders.vdf), by its
    /// appmanifest: installdir names the folder, buildid is the game's build.
    /// </summary>
    private (string Folder, string? BuildId)? FindGame()
    {
        if (_steamFolder is null) return null;
        // Steam's own folder is searched first, then each path from libraryfolders.vdf. The first
        // library whose appmanifest has installdir wins, and a path listed twice is only checked
        // twice.
        var libraries = new List<string> { _steamFolder };
        var libraryFolders = Path.Combine(_steamFolder, "steamapps", "libraryfolders.vdf");
        if (File.Exists(libraryFolders)) libraries.AddRange(KeyValues(File.ReadAllText(libraryFolders), "path"));
        foreach (var library in libraries)
        {
            var appManifest = Path.Combine(library, "steamapps", $"appmanifest_{GameAppId}.acf");
            if (!File.Exists(appManifest)) continue;
            var text = File.ReadAllText(appManifest);
            // A manifest without installdir is skipped rather than ending the search.
            if (KeyValues(text, "installdir").FirstOrDefault() is not { } installDirectory) continue;
            // BuildId is null when the manifest has no buildid, which InspectAsync treats as a
            // mismatch whenever the pack names a build.
            return (Path.Combine(library, "steamapps", "common", installDirectory), KeyValues(text, "buildid").FirstOrDefault());
        }
        return null;
    }

    /// <summary>The values of a key in Valve's text format: "key" "value", where \\ is a backslash.</summary>
    private static IEnumerable<string> KeyValues(string text, string key) =>
        Regex.Matches(text, "\"" + Regex.Escape(key) + "\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)
            .Select(match => match.Groups[1].Value.Replace(@"\\", @"\"));

    /// <summary>
    /// Each source that exists becomes one zip entry under its fixed name; a missing file is left
    /// out rather than written empty.
    /// </summary>
    public async Task ExportDiagnosticsAsync(string destination, CancellationToken cancellationToken = default)
    {
        (string Name, string Path)[] sources =
        [
            ("launcher.log", Path.Combine(_paths.Root, LogFileName)), ("state.json", _paths.StateFile),
            ("update-journal.json", _paths.JournalFile), ("console.txt", GameLog), ("updater-error.log", SelfUpdaterMode.ErrorLogPath)
        ];
        // FileMode.Create overwrites an existing file. Because it is declared before the archive,
        // the stream is disposed after it, so the archive can still write its closing directory
        // into it.
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(output, ZipArchiveMode.Create);
        foreach (var (name, path) in sources.Where(source => File.Exists(source.Path)))
        {
            // Each file is read whole as text and redacted before it enters the archive, so no
            // unredacted text is written.
            var text = AppLog.Redact(await File.ReadAllTextAsync(path, cancellationToken));
            // The entry writer is disposed at the end of each pass, which a Create-mode archive
            // needs before the next entry is created.
            await using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
            await writer.WriteAsync(text);
        }
    }

    private LauncherState ReadState()
    {
        // A missing state.json counts as a fresh state: no installed version and channel sequence
        // 0.
        var state = File.Exists(_paths.StateFile) ? JsonFiles.Read<LauncherState>(_paths.StateFile) : new LauncherState();
        JsonFiles.ValidateKnownSchema(state);
        return state;
    }

    /// <summary>
    /// channel.json, whose sequence never goes down: a lower one than recorded is refused as
    /// replayed, a higher one is recorded.
    /// </summary>
    private async Task<PackChannel> ReadChannelAsync(CancellationToken cancellationToken)
    {
        var channel = await DownloadDocumentAsync<PackChannel>("channel.json", cancellationToken);
        JsonFiles.ValidateKnownSchema(channel);
        var state = ReadState();
        // Example: recorded 5 and downloaded 4 throws, 5 leaves state.json untouched, and 6
        // records 6.
        if (channel.Sequence < state.LastChannelSequence)
            throw new InvalidDataException("Zurückgespielter Paketkanal wurde abgewiesen.");
        if (channel.Sequence > state.LastChannelSequence)
            await JsonFiles.WriteAtomicAsync(_paths.StateFile, state with { LastChannelSequence = channel.Sequence }, cancellationToken);
        return channel;
    }

    private async Task<PackManifest> ReadManifestAsync(string version, CancellationToken cancellationToken)
    {
        var manifest = await DownloadDocumentAsync<PackManifest>($"releases/{version}/manifest.json", cancellationToken);
        JsonFiles.ValidateKnownSchema(manifest);
        return manifest;
    }

    private async Task<T> DownloadDocumentAsync<T>(string remotePath, CancellationToken cancellationToken)
    {
        // Downloads append to a partial, so each document starts from no local file.
        var local = Path.Combine(_paths.Downloads, Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(remotePath)) + ".document");
        if (File.Exists(local)) File.Delete(local);
        try
        {
            await _repository.DownloadAsync(remotePath, local, progress: TransferProgress, cancellationToken: cancellationToken);
            return await JsonFiles.ReadAsync<T>(local, cancellationToken);
        }
        finally
        {
            // In finally, so the file is removed after reading and also after a failed download or
            // parse.
            if (File.Exists(local)) File.Delete(local);
        }
    }
}
