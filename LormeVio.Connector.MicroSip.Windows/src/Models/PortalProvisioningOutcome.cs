namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Ergebnis der Portal-Provisioning-Runde.
/// </summary>
public enum PortalProvisioningOutcome
{
    /// <summary>Noch kein Lauf.</summary>
    NotAttempted,
    /// <summary>
    /// UpToDate means the run succeeded but had nothing new to apply, which is distinct from
    /// Applied.
    /// </summary>
    Applied,
    UpToDate,
    NotAvailable,
    Failed,
}
