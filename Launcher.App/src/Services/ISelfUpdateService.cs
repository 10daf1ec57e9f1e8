/*
 * Contract for checking and starting a launcher self-update; the bool result tells whether an
 * updater process was launched.
 */
using Launcher.Core.Contracts;
using Launcher.Core.Transport;

namespace Launcher.App.Services;

public interface ISelfUpdateService
{
    IProgress<TransferProgress>? TransferProgress { get; set; }
    IProgress<OperationProgress>? OperationProgress { get; set; }
    Task<bool> TryStartUpdateAsync(CancellationToken cancellationToken = default);
}
