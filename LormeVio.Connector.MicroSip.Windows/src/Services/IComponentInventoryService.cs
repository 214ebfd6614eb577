using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Liefert das Inventory der installierten Komponenten.
/// </summary>
public interface IComponentInventoryService
{
    /// <summary>
    /// When refresh is false, a previously built inventory may be returned. Pass true to rebuild
    /// it.
    /// </summary>
    Task<ComponentInventory> GetAsync(bool refresh, CancellationToken cancellationToken);
}
