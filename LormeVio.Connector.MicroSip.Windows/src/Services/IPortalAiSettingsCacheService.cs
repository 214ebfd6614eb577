using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Tenant AI settings; the cached variant can return stale values.
/// </summary>
public interface IPortalAiSettingsCacheService
{
    /// <summary>Liefert die KI-Einstellungen des Mandanten, bevorzugt aus dem Cache.</summary>
    Task<PortalAiSettingsFetchResult> GetSettingsAsync(CancellationToken cancellationToken);

    /// <summary>Erzwingt einen frischen Aufruf an das Portal (ignoriert Cache).</summary>
    Task<PortalAiSettingsFetchResult> ForceRefreshAsync(CancellationToken cancellationToken);
}
