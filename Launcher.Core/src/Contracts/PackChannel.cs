namespace Launcher.Core.Contracts;

/// <summary>
/// channel.json at the repository root: names the newest release. The sequence never goes down.
/// </summary>
public sealed record PackChannel
{
    public int SchemaVersion { get; init; } = 1;
    public long Sequence { get; init; }
    public string PackVersion { get; init; } = "";
}
