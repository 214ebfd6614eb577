namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Result of one provisioning run. At is null before the first run; Trigger names what started it
/// ("manual", ...), Version and PortalUser describe the configuration the portal assigned.
/// </summary>
public sealed record PortalProvisioningApplyResult(
    PortalProvisioningOutcome Outcome,
    string Message,
    DateTimeOffset? At,
    string? Trigger,
    string? Version,
    string? PortalUser,
    bool WizardCompleted,
    int SipAccountsApplied);
