namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// One evaluated licence state (see LicenseStateEvaluator). The checkout and trial-extension fields
/// come from the portal's tenant lookup and are laid over the evaluated state.
/// </summary>
public sealed record LicenseState(
    LicenseStatus Status,
    bool IsBlocked,
    string Message,
    string? SubscriptionState,
    DateTimeOffset? TrialEndsAt,
    DateTimeOffset? LastPositiveCheckAt,
    DateTimeOffset? OfflineGraceUntil,
    bool Offline,
    string Source,
    DateTimeOffset EvaluatedAt,
    string? TenantIdentifier)
{
    public string? CheckoutUrl { get; init; }

    public bool? TrialExtensionAvailable { get; init; }

    public DateTimeOffset? TrialExtensionNextAt { get; init; }

    /// <summary>
    /// Whole days, rounded up, from EvaluatedAt to the trial end; 0 once it has passed, null
    /// without a trial end.
    /// </summary>
    public int? TrialDaysRemaining => TrialEndsAt is { } end
        ? Math.Max(0, (int)Math.Ceiling((end - EvaluatedAt).TotalDays))
        : null;

    /// <summary>
    /// An extension is offered only during the trial or right after it ran out, and not when the
    /// portal said that none is available.
    /// </summary>
    public bool CanOfferTrialExtension =>
        TrialExtensionAvailable != false
        && (Status == LicenseStatus.Trial || (Status == LicenseStatus.Expired && TrialEndsAt is not null));

    /// <summary>
    /// The state before the first check: not blocked, so a start-up fault does not lock the bridge.
    /// </summary>
    public static LicenseState Unknown(string? tenantIdentifier, DateTimeOffset now) =>
        new(LicenseStatus.Unknown, false, "Die Lizenz wurde noch nicht geprüft.", null, null, null, null,
            false, "none", now, tenantIdentifier);
}
