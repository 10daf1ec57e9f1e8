namespace Launcher.Core.Contracts;

/// <summary>
/// The launcher's local record, kept in state.json.
/// </summary>
public sealed record LauncherState
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Null while no pack is installed.</summary>
    public string? InstalledPackVersion { get; init; }
    public IReadOnlyList<string> ManagedPaths { get; init; } = [];
    public DateTimeOffset? LastVerifiedAtUtc { get; init; }
    public long LastChannelSequence { get; init; }
    public long HighestLauncherBuild { get; init; }
}
