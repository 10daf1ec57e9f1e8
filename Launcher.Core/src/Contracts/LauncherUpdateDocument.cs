/*
 * A plain record of build numbers and the package's path, size and SHA-256, defaulting to schema 1
 * with empty strings.
 */
namespace Launcher.Core.Contracts;

/// <summary>
/// launcher/latest.json: the newest signed launcher build.
/// </summary>
public sealed record LauncherUpdateDocument
{
    public int SchemaVersion { get; init; } = 1;
    public long BuildNumber { get; init; }
    public long MinimumUpdaterBuild { get; init; }
    public string PackagePath { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}
