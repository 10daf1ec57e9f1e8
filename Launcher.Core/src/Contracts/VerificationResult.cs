namespace Launcher.Core.Contracts;

/// <summary>
/// Health is Complete or Damaged. Kinds: "Fehlt" (missing), "Abweichend" (size or hash differs),
/// "Entfernen" (a tombstone still present), "Nicht verwaltet" (a file under mods/ the manifest
/// does not list).
/// </summary>
public sealed record VerificationResult(InstallationHealth Health, IReadOnlyList<VerificationDifference> Differences);

public sealed record VerificationDifference(string RelativePath, string Kind);
