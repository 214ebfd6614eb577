/*
 * Immutable snapshot of findings with their critical, warning and info counts and when it was
 * generated.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record OptimizationFindingSnapshot(
    DateTimeOffset GeneratedAt,
    int CriticalCount,
    int WarningCount,
    int InfoCount,
    IReadOnlyCollection<OptimizationFindingItem> Findings);
