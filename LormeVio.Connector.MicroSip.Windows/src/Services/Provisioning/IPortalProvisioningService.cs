using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services.Provisioning;

/// <summary>
/// Wendet die im Portal zugewiesenen Connector-Konfigurationen lokal an.
/// </summary>
public interface IPortalProvisioningService
{
    /// <summary>Letztes Apply-Ergebnis.</summary>
    PortalProvisioningApplyResult LastResult { get; }

    /// <summary>
    /// Setting force to true applies even when nothing changed. The trigger string names what
    /// started the run, and the result becomes LastResult.
    /// </summary>
    Task<PortalProvisioningApplyResult> ApplyAsync(bool force, string trigger, CancellationToken cancellationToken);
}
