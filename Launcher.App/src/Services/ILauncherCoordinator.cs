/*
 * Defines the operations the app UI calls on the launcher core. It exposes the current snapshot,
 * game-process state and change notifications, optional progress sinks, and cancellable
 * maintenance, start and diagnostics operations.
 */
using Launcher.Core.Contracts;
using Launcher.Core.Transport;

namespace Launcher.App.Services;

public interface ILauncherCoordinator
{
    LauncherSnapshot Current { get; }
    bool IsGameRunning { get; }
    string? LastGameLogPath { get; }
    event EventHandler<GameProcessChangedEventArgs>? GameProcessChanged;
    /// <summary>
    /// Both progress properties are nullable and settable, so reporters can be attached after
    /// construction rather than through a constructor.
    /// </summary>
    IProgress<TransferProgress>? TransferProgress { get; set; }
    IProgress<OperationProgress>? OperationProgress { get; set; }
    Task<LauncherSnapshot> RefreshAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(CancellationToken cancellationToken = default);
    Task RepairAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
    Task StartPackAsync(bool join, GamePerformanceSettings performance, CancellationToken cancellationToken = default);
    void StartLocal();
    Task ExportDiagnosticsAsync(string destination, CancellationToken cancellationToken = default);
}
