namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Mirror of the portal's own-subscription block in the connector-handshake response.
///
/// The fields are server-owned display hints.
/// </summary>
public sealed class ConnectorSelfSubscription
{
    /// <summary>Connector subscription state, for example <c>ACTIVE</c>, <c>TRIAL_AVAILABLE</c>,
    /// <c>EXPIRED</c>, or <c>NONE</c>. The portal computes this; the connector does not derive
    /// it. May be null when the handshake does not carry the block.
    /// </summary>
    public string? State { get; init; }
    /// <summary>
    /// Plan identifier as the portal sends it; null when absent, and the connector does not
    /// interpret it.
    /// </summary>
    public string? PlanCode { get; init; }
    /// <summary>
    /// Kept as the portal's raw string rather than a parsed date, so an unexpected format cannot
    /// fail deserialization.
    /// </summary>
    public string? EndDate { get; init; }
    /// <summary>
    /// Latest end the portal allows for a trial, also an unparsed string.
    /// </summary>
    public string? TrialMaxEndsAt { get; init; }
    /// <summary>Explicit portal signal for whether the "start trial" entry should be surfaced.
    /// May be absent.</summary>
    public bool? TrialExtensionAvailable { get; init; }
    /// <summary>URL the admin UI can open for checkout.</summary>
    public string? CheckoutUrl { get; init; }
}
