/*
 * Returns one OptimizationFindingSnapshot per call; the interface only reads.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IOptimizationAuditService
{
    Task<OptimizationFindingSnapshot> GetSnapshotAsync(CancellationToken cancellationToken);
}
