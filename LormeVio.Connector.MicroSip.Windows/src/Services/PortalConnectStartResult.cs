/*
 * Carries a portal connect session's id, URL, callback port and expiry.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed record PortalConnectStartResult(
    string SessionId,
    string ConnectUrl,
    int CallbackPort,
    DateTimeOffset ExpiresAt);
