namespace LormeVio.Connector.MicroSip.Windows.Utilities;

/// <summary>
/// Builds the links that open a record in the portal or in the CRM's web client. Every builder
/// answers null when the base URL is not an absolute http(s) address or the record id is blank.
/// </summary>
public static class UrlBuilderHelper
{
    public static string? BuildPortalContactDeepLink(string? portalBaseUrl, string? contactId, string? tenantIdentifier)
    {
        var link = BuildRecordLink(portalBaseUrl, "contacts", contactId);
        return link is null || string.IsNullOrWhiteSpace(tenantIdentifier)
            ? link
            : $"{link}?tenant={Uri.EscapeDataString(tenantIdentifier.Trim())}";
    }

    public static string? BuildPortalAccountDeepLink(string? portalBaseUrl, string? companyId)
        => BuildRecordLink(portalBaseUrl, "accounts", companyId);

    public static string? BuildActWebContactDeepLink(string? actWebBaseUrl, string? contactId)
        => BuildRecordLink(actWebBaseUrl, "contacts", contactId);

    public static string? BuildActWebCompanyDeepLink(string? actWebBaseUrl, string? companyId)
        => BuildRecordLink(actWebBaseUrl, "companies", companyId);

    /// <summary>The CRM web client's start page, for when no record link can be built.</summary>
    public static string? BuildActWebFallbackWebsiteDeepLink(string? actWebBaseUrl)
        => TryNormalizeBaseUrl(actWebBaseUrl) is { } baseUrl ? baseUrl + "/" : null;

    private static string? BuildRecordLink(string? baseUrl, string segment, string? id)
        => TryNormalizeBaseUrl(baseUrl) is { } normalized && !string.IsNullOrWhiteSpace(id)
            ? $"{normalized}/{segment}/{Uri.EscapeDataString(id.Trim())}"
            : null;

    private static string? TryNormalizeBaseUrl(string? baseUrl)
        => Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var parsed)
           && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
            ? parsed.GetLeftPart(UriPartial.Path).TrimEnd('/')
            : null;
}
