namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// What the incoming-call overlay shows for one call: the caller's number and, where a lookup found them,
/// the contact's name and company (empty when unknown).
/// </summary>
public sealed class IncomingCallOverlayNotification
{
    public string PhoneNumber { get; init; } = string.Empty;

    public string CallerName { get; init; } = string.Empty;

    public string CompanyName { get; init; } = string.Empty;
}
