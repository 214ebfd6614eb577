using System.Net.Http.Headers;
using System.Net.Http.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Auth;
using LormeVio.Contracts.Common;
using LormeVio.Contracts.Routes;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Turns a portal deep link into a single sign-on link: the connector's key, sent as bearer token,
/// is exchanged at the portal's exchange-code route for a one-time launch URL that signs the browser
/// in and opens the deep link. Every failure comes back as a failed result.
/// </summary>
public sealed class PortalSsoLinkResolver(HttpClient httpClient)
{
    public async Task<ConnectorActionResult> ResolveExchangeUrlAsync(
        string portalBaseUrl,
        string bearerToken,
        string tenantIdentifier,
        string deepLink,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl.TrimEnd('/') + PortalRoutes.AuthExchangeCode)
            {
                Content = JsonContent.Create(new AuthExchangeCodeRequest(RedirectUrl: deepLink)),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            request.Headers.Add(PortalHeaders.TenantId, tenantIdentifier);
            using var response = await httpClient.SendAsync(request, cancellationToken);
            var reply = await response.Content.ReadFromJsonAsync<ApiResponse<PortalSsoLaunchResponse>>(cancellationToken);
            return response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(reply?.Data?.LaunchUrl)
                ? ConnectorActionResult.Ok("Portal-SSO-Link wurde erstellt.") with { LaunchUrl = reply.Data.LaunchUrl }
                : ConnectorActionResult.Fail($"Das Portal hat keinen SSO-Link geliefert (HTTP {(int)response.StatusCode}): {reply?.Error?.Message}".TrimEnd(':', ' '));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return ConnectorActionResult.Fail("Der Portal-SSO-Link konnte nicht erstellt werden: " + ex.Message);
        }
    }
}
