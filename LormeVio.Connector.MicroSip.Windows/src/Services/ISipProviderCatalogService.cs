/*
 * Read-only lookup of SIP provider presets: the whole collection, or one preset by id, with null
 * when no preset has that id.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Liefert die verfuegbaren SIP-Provider-Vorlagen.
/// </summary>
public interface ISipProviderCatalogService
{
    Task<IReadOnlyCollection<SipProviderPreset>> GetAllAsync(CancellationToken cancellationToken);

    Task<SipProviderPreset?> GetByIdAsync(string presetId, CancellationToken cancellationToken);
}
