/*
 * A progress report: bytes transferred for an artifact, with the total null when unknown.
 */
namespace Launcher.Core.Transport;

public sealed record TransferProgress(string Artifact, long TransferredBytes, long? TotalBytes);
