/*
 * Holds fixed licensing constants and builds the checkout link from a portal base URL and the
 * product id.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.License;

public static class LicenseDefaults
{
    public const int CheckoutProductId = 399;
    public const int PricePerSeatEur = 29;
    public const int TrialExtensionDays = 7;

    public static string BuildCheckoutUrl(string portalBaseUrl)
    {
        // A blank base falls back to a fixed default, and trailing slashes are trimmed so the path
        // never contains a double slash.
        var trimmed = string.IsNullOrWhiteSpace(portalBaseUrl)
            ? "https://portal.example"
            : portalBaseUrl.TrimEnd('/');
        return $"{trimmed}/subscriptions/buy/{CheckoutProductId}";
    }
}
