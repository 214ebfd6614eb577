/*
 * Immutable positional records holding wizard request values; equality compares every field, and
 * nothing checks the strings for null or emptiness.
 */
namespace LormeVio.Connector.MicroSip.Windows.Routing;

public sealed record WizardPortalIssueKeyRequest(
    string OnboardingToken,
    string ClientName,
    string ClientHostname,
    string ClientFingerprint,
    string BridgeVersion);

public sealed record WizardPortalManualKeyRequest(
    string TenantIdentifier,
    string ApiKey);

/// <summary>
/// Reuses the onboarding token from the key-issue request and adds plan and promo code.
/// </summary>
public sealed record WizardPortalActivateRequest(
    string OnboardingToken,
    string Plan,
    string PromoCode);
