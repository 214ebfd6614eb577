/*
 * Immutable snapshot pairing a collection timestamp with a read-only list of components.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ComponentInventory(
    DateTimeOffset CollectedAt,
    IReadOnlyList<ComponentInfo> Components);
