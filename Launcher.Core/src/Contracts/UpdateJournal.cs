namespace Launcher.Core.Contracts;

public enum JournalPhase { Prepared, RollbackCaptured, Applying, Verified, Committed }

/// <summary>
/// The on-disk record of a running update, read by recovery after an interruption.
/// </summary>
public sealed record UpdateJournal
{
    public Guid TransactionId { get; init; }
    /// <summary>"-" for a first install.</summary>
    public string FromVersion { get; init; } = "-";
    public string ToVersion { get; init; } = "";
    public JournalPhase Phase { get; init; }
    public string RollbackDirectory { get; init; } = "";
    public IReadOnlyList<string> ReplacedPaths { get; init; } = [];
    public IReadOnlyList<string> CreatedPaths { get; init; } = [];
}
