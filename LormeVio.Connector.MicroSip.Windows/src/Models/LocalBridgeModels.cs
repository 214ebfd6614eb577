namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalTenantSubscriptionLookupResult(
    bool Success,
    bool Exists,
    string? SubscriptionState,
    DateTimeOffset? TrialEndsAt,
    string? DisplayName,
    string Message,
    bool? TrialExtensionAvailable = null,
    DateTimeOffset? TrialExtensionNextAt = null,
    string? CheckoutUrl = null)
{
    /// <summary>
    /// Failure leaves Exists false, every subscription field null and the optional trial and
    /// checkout fields at their null defaults.
    /// </summary>
    public static PortalTenantSubscriptionLookupResult Fail(string message) =>
        new(false, false, null, null, null, message);
}

/// <summary>
/// Answer to a trial-extension request. EndpointAvailable is false when the portal does not offer
/// the extension endpoint; ErrorCode carries the portal's reason on a refusal.
/// </summary>
public sealed record PortalTrialExtensionResult(
    bool Success,
    bool EndpointAvailable,
    string? ErrorCode,
    string Message,
    DateTimeOffset? TrialEndsAt,
    DateTimeOffset? NextExtensionAvailableAt);

public sealed class MeetingDeleteRequest
{
    /// <summary>
    /// Defaults to empty rather than null when not set.
    /// </summary>
    public string Path { get; init; } = string.Empty;
}
