namespace Launcher.Core.Contracts;

/// <summary>
/// A release of the mod pack (releases/&lt;version&gt;/manifest.json).
/// </summary>
public sealed record PackManifest
{
    public int SchemaVersion { get; init; } = 1;
    public string PackVersion { get; init; } = "";
    /// <summary>The game build the pack is made for; null for any build.</summary>
    public string? GameBuild { get; init; }
    /// <summary>A zip holding exactly the files below mods/.</summary>
    public PackBootstrap Bootstrap { get; init; } = new();
    public IReadOnlyList<PackFile> Files { get; init; } = [];
    /// <summary>Null for a release that can only be installed from its bootstrap.</summary>
    public PackPatch? Patch { get; init; }
}

public sealed record PackBootstrap
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}

public sealed record PackFile
{
    /// <summary>The path in the profile, starting with mods/.</summary>
    public string RelativePath { get; init; } = "";
    /// <summary>The file on its own in the repository, used by repair.</summary>
    public string ObjectPath { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}

public sealed record PackPatch
{
    public string FromPackVersion { get; init; } = "";
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
    /// <summary>Managed files that this release removes.</summary>
    public IReadOnlyList<string> Tombstones { get; init; } = [];
}
