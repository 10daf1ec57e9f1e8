using Launcher.Core.Contracts;

namespace Launcher.App.Services;

/// <summary>
/// The installation as the last refresh saw it; Health is null before the first refresh.
/// </summary>
public sealed record LauncherSnapshot
{
    public InstallationHealth? Health { get; init; }
    /// <summary>True when the game's build is the one the installed pack is made for.</summary>
    public bool ExactBuild { get; init; }
    public string? InstalledPackVersion { get; init; }
    public string? LatestPackVersion { get; init; }
}
