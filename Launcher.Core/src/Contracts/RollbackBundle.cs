namespace Launcher.Core.Contracts;

/// <summary>
/// Describes a rollback directory (rollback.json): the backed-up files and the state file copy.
/// </summary>
public sealed record RollbackBundle
{
    public Guid TransactionId { get; init; }
    public string FromVersion { get; init; } = "-";
    public string ToVersion { get; init; } = "";
    public IReadOnlyList<RollbackFile> Files { get; init; } = [];
    public IReadOnlyList<string> CreatedPaths { get; init; } = [];
    public long? PreviousStateSize { get; init; }
    public string? PreviousStateSha256 { get; init; }
}

public sealed record RollbackFile
{
    public string RelativePath { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}
