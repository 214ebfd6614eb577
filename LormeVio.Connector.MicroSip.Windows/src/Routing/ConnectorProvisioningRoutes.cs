/*
 * Exposes provisioning status and a manual apply action over HTTP. Both endpoints build the same
 * response shape through ToResponse, which joins a provisioning result with the stored connector
 * settings. The status endpoint reports the service's LastResult without starting a run. The apply
 * endpoint runs ApplyAsync first and only then loads the settings, so the applied-version fields
 * in its response come from the store after the apply finishes.
 */
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.Provisioning;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

public static class ConnectorProvisioningRoutes
{
    public static RouteGroupBuilder MapConnectorProvisioningRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/provisioning/status", async (
            IPortalProvisioningService provisioningService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken).ConfigureAwait(false);
            // No provisioning run happens here. The last recorded result is paired with the
            // current stored settings.
            return Results.Ok(ToResponse(provisioningService.LastResult, settings));
        });

        api.MapPost("/provisioning/apply", async (
            IPortalProvisioningService provisioningService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            // The endpoint passes force: true and the trigger label "manual"; what they change in
            // the run is decided inside the service.
            var result = await provisioningService.ApplyAsync(force: true, trigger: "manual", cancellationToken).ConfigureAwait(false);
            // The settings are read after ApplyAsync completes. Reading them first would return
            // the applied version, time and user from before this run.
            var settings = await settingsStore.GetAsync(cancellationToken).ConfigureAwait(false);
            return Results.Ok(ToResponse(result, settings));
        });

        return api;
    }

    /// <summary>
    /// Success is true for both Applied and UpToDate, so a forced apply that changes nothing still
    /// counts as success.
    /// </summary>
    private static object ToResponse(
        LormeVio.Connector.MicroSip.Windows.Models.PortalProvisioningApplyResult result,
        LormeVio.Connector.MicroSip.Windows.Models.ConnectorSettings settings) =>
        new
        {
            outcome = result.Outcome.ToString(),
            success = result.Outcome is LormeVio.Connector.MicroSip.Windows.Models.PortalProvisioningOutcome.Applied
                or LormeVio.Connector.MicroSip.Windows.Models.PortalProvisioningOutcome.UpToDate,
            message = result.Message,
            at = result.At,
            trigger = result.Trigger,
            version = result.Version,
            portalUser = result.PortalUser,
            wizardCompleted = result.WizardCompleted,
            sipAccountsApplied = result.SipAccountsApplied,
            appliedVersion = settings.PortalProvisioningAppliedVersion,
            appliedAt = settings.PortalProvisioningAppliedAt,
            appliedPortalUser = settings.PortalProvisioningPortalUser
        };
}
