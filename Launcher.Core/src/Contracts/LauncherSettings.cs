namespace Launcher.Core.Contracts;

/// <summary>
/// Build-time settings, read from the JSON embedded in the launcher.
/// </summary>
public sealed record LauncherSettings
{
    public string FtpsHost { get; init; } = "";
    public int FtpsPort { get; init; } = 21;
    public string FtpsRoot { get; init; } = "/";
    public string ReaderUser { get; init; } = "";
    public string ReaderPassword { get; init; } = "";
    public int ParallelDownloads { get; init; } = 4;
    public long MaximumArchiveExpandedBytes { get; init; } = 8L * 1024 * 1024 * 1024;
    public int MaximumArchiveEntries { get; init; } = 100_000;
    /// <summary>The project shown in the profile box.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>The game server that a start with join connects to.</summary>
    public string GameServerHost { get; init; } = "";
    public int GameServerPort { get; init; } = 16261;
}
