/*
 * Serves the license endpoints of the local API: read the current state, force a refresh, request
 * a trial extension and open the portal checkout in the browser. Every license object in a
 * response comes from ToResponseAsync. It resolves the checkout URL from the state, or falls back
 * to a URL built from the portal base URL in the settings. The trial extension checks the cached
 * state first and refreshes only after the portal reports success, so the returned license shows
 * the new trial end.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Lizenz-Schnittstellen im localhost-API der Bridge.
/// </summary>
public static class ConnectorLicenseRoutes
{
    /// Registriert die Lizenz-Routen.
    public static RouteGroupBuilder MapConnectorLicenseRoutes(this RouteGroupBuilder api)
    {
        // Returns the cached Current state without any refresh; the settings store is read only if
        // that state has no checkout URL.
        api.MapGet("/license/state", async (
            ILicenseStateService licenseStateService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        Results.Ok(await ToResponseAsync(licenseStateService.Current, settingsStore, cancellationToken)));

        api.MapPost("/license/refresh", async (
            ILicenseStateService licenseStateService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            // The state returned by the refresh, not Current, goes into the response, so the
            // caller sees the result of this refresh.
            var state = await licenseStateService.RefreshAsync(forceRefresh: true, cancellationToken);
            return Results.Ok(await ToResponseAsync(state, settingsStore, cancellationToken));
        });

        api.MapPost("/license/extend-trial", async (
            IPortalEventPublisher portalEventPublisher,
            ILicenseStateService licenseStateService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var current = licenseStateService.Current;
            // The guard uses the cached state; when it fails, the route answers 409 with error
            // "not_applicable" and the portal is never called.
            if (!current.CanOfferTrialExtension)
            {
                return Results.Json(
                    new
                    {
                        success = false,
                        error = "not_applicable",
                        message = "Eine Verlängerung ist nur während oder direkt nach der Testphase möglich.",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // This day count matches the trialExtensionDays value reported in every license
            // response.
            var result = await portalEventPublisher.ExtendTrialAsync(
                7,
                cancellationToken);

            // On failure the pre-call state is reused without a refresh, so a license block is
            // still included.
            var state = result.Success
                ? await licenseStateService.RefreshAsync(forceRefresh: true, cancellationToken)
                : current;

            // The status is 200 on success and 409 for any unsuccessful result, whatever errorCode
            // or endpointAvailable hold.
            return Results.Json(
                new
                {
                    success = result.Success,
                    endpointAvailable = result.EndpointAvailable,
                    errorCode = result.ErrorCode,
                    message = result.Message,
                    trialEndsAt = result.TrialEndsAt,
                    nextExtensionAvailableAt = result.NextExtensionAvailableAt,
                    license = await ToResponseAsync(state, settingsStore, cancellationToken),
                },
                statusCode: result.Success ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
        });

        // accepted is always true here; only opened and the message show whether the browser
        // launch worked, so the client can show the URL for manual use.
        api.MapPost("/license/checkout", async (
            ILicenseStateService licenseStateService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var checkoutUrl = await ResolveCheckoutUrlAsync(licenseStateService.Current, settingsStore, cancellationToken);
            var opened = BrowserLauncher.TryOpenUrl(checkoutUrl);
            return Results.Ok(new
            {
                accepted = true,
                checkoutUrl,
                opened,
                activationCode = 29,
                message = opened
                    ? "Der Portal-Checkout wurde im Browser geöffnet. Nach dem Abschluss prüft die Bridge die Lizenz automatisch."
                    : "Der Browser konnte nicht geöffnet werden. Bitte die Checkout-Adresse manuell aufrufen."
            });
        });

        return api;
    }

    /// <summary>
    /// A non-blank CheckoutUrl on the state wins; an empty or whitespace-only value (for example "
    /// ") counts as missing and falls through to the settings lookup.
    /// </summary>
    private static async Task<string> ResolveCheckoutUrlAsync(
        LicenseState state,
        IConnectorSettingsStore settingsStore,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(state.CheckoutUrl))
        {
            return state.CheckoutUrl;
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        return LicenseDefaults.BuildCheckoutUrl(settings.PortalBaseUrl);
    }

    /// <summary>
    /// Builds the shared license payload; Status is sent as its enum name through ToString, and the
    /// settings store is touched only through the checkout URL fallback.
    /// </summary>
    private static async Task<object> ToResponseAsync(
        LicenseState state,
        IConnectorSettingsStore settingsStore,
        CancellationToken cancellationToken)
    {
        var checkoutUrl = await ResolveCheckoutUrlAsync(state, settingsStore, cancellationToken);

        return new
        {
            status = state.Status.ToString(),
            isBlocked = state.IsBlocked,
            message = state.Message,
            subscriptionState = state.SubscriptionState,
            trialEndsAt = state.TrialEndsAt,
            trialDaysRemaining = state.TrialDaysRemaining,
            lastPositiveCheckAt = state.LastPositiveCheckAt,
            offlineGraceUntil = state.OfflineGraceUntil,
            offline = state.Offline,
            source = state.Source,
            evaluatedAt = state.EvaluatedAt,
            tenantIdentifier = state.TenantIdentifier,
            canOfferTrialExtension = state.CanOfferTrialExtension,
            trialExtensionAvailable = state.TrialExtensionAvailable,
            trialExtensionNextAt = state.TrialExtensionNextAt,
            trialExtensionDays = 7,
            checkoutUrl,
            activationCode = 29,
        };
    }
}
