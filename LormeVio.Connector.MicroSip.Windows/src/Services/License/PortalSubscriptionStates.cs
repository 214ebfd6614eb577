namespace LormeVio.Connector.MicroSip.Windows.Services.License;

/// <summary>
/// Subscription states as the portal reports them. LicenseStateEvaluator lower-cases the reported
/// value before comparing, so these stay lower case.
/// </summary>
public static class PortalSubscriptionStates
{
    public const string Active = "active";
    public const string Trial = "trial";
    public const string Expired = "expired";
    public const string None = "none";
}
