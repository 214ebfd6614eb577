/*
 * Declares one async run of retained-audio cleanup that returns its run result.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IAudioRetentionCleanupService
{
    Task<AudioCleanupRunResult> RunAsync(CancellationToken cancellationToken);
}
