namespace Launcher.App.Services;

/// <summary>
/// What a start applies to the game: its memory ceiling in MB, passed as -Xmx&lt;N&gt;m; null keeps
/// the game's default.
/// </summary>
public sealed record GamePerformanceSettings
{
    public int? MaximumMemoryMegabytes { get; init; }
}
