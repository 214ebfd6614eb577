/*
 * Relative paths for the portal's integration endpoints. Every constant begins with
 * /integrations/v1/ and carries no host, so a caller must join it to a base address. Moving to
 * another API version means editing each string.
 */
namespace LormeVio.Contracts.Routes;

public static class PortalRoutes
{
    /// <summary>
    /// These first paths have no lormevio segment, unlike the group that starts at
    /// LormeVioClientInfo.
    /// </summary>
    public const string Status = "/integrations/v1/status";
    public const string CallEvents = "/integrations/v1/calls/events";
    public const string CallRecordings = "/integrations/v1/calls/recordings";
    public const string Activities = "/integrations/v1/activities";
    public const string ContactsDirectory = "/integrations/v1/contacts/directory";
    /// <summary>
    /// Contact history sits under a portal segment, apart from the contacts directory path above
    /// it.
    /// </summary>
    public const string PortalContactHistory = "/integrations/v1/portal/contact-history";
    public const string Users = "/integrations/v1/users";
    public const string Feedback = "/integrations/v1/feedback";

    // Embedded portal auth.
    public const string AuthExchangeCode = "/integrations/v1/auth/exchange-code";

    // Contact/company directory.
    public const string ActDirectory = "/integrations/v1/act/directory";
    public const string ActContacts = "/integrations/v1/act/contacts";
    public const string ActCompanies = "/integrations/v1/act/companies";

    /// <summary>
    /// From here to the end, every path shares the /integrations/v1/lormevio/ prefix.
    /// </summary>
    public const string LormeVioClientInfo = "/integrations/v1/lormevio/client/info";

    public const string LormeVioConnectorSelf = "/integrations/v1/lormevio/connector/self";

    public const string LormeVioConnectorVersion = "/integrations/v1/lormevio/connector/version";

    /// <summary>
    /// No release version appears in this path; it names the latest portable release.
    /// </summary>
    public const string LormeVioMicroSipLatestRelease = "/integrations/v1/lormevio/releases/microsip-portable/latest";

    public const string LormeVioAiSettings = "/integrations/v1/lormevio/ai/settings";

    // Transcription endpoints.
    public const string LormeVioAiTranscriptionConfig = "/integrations/v1/lormevio/ai/transcription-config";
    /// <summary>
    /// Quota check and register are two separate paths under the same transcription-quota segment.
    /// </summary>
    public const string LormeVioTranscriptionQuotaCheck = "/integrations/v1/lormevio/ai/transcription-quota/check";
    public const string LormeVioTranscriptionQuotaRegister = "/integrations/v1/lormevio/ai/transcription-quota/register";

    public const string LormeVioComplianceSettings = "/integrations/v1/lormevio/compliance/settings";
    public const string LormeVioTenantTermsAccept = "/integrations/v1/lormevio/tenant/terms/accept";

    /// <summary>
    /// Each onboarding path sits under onboarding/tenant; subscription activation and API key issue
    /// each add one more segment.
    /// </summary>
    public const string LormeVioOnboardingTenantLookup = "/integrations/v1/lormevio/onboarding/tenant/lookup";
    public const string LormeVioOnboardingTenantRegister = "/integrations/v1/lormevio/onboarding/tenant/register";
    public const string LormeVioOnboardingTenantVerify = "/integrations/v1/lormevio/onboarding/tenant/verify";
    public const string LormeVioOnboardingSubscriptionActivate = "/integrations/v1/lormevio/onboarding/tenant/subscription/activate";
    public const string LormeVioOnboardingApiKeyIssue = "/integrations/v1/lormevio/onboarding/tenant/api-key/issue";
}
