namespace LormeVio.Contracts.Auth;

/// <summary>
/// Body of the exchange-code route (PortalRoutes.AuthExchangeCode). The connect flow sends the
/// one-time Code with its State; a connector signed in with its key (bearer token) sends RedirectUrl
/// instead, for a single sign-on link that opens that portal page.
/// </summary>
public sealed record AuthExchangeCodeRequest(
    string? Code = null,
    string? State = null,
    string? RedirectUrl = null);

/// <summary>
/// The single sign-on answer: a one-time link that signs the browser in and lands on RedirectUrl.
/// </summary>
public sealed record PortalSsoLaunchResponse(string LaunchUrl);
