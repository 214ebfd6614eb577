/*
 * Registers the read-only GET endpoints on the route group it is handed, which the central router
 * creates as "/api". Each handler takes the administration service from dependency injection and
 * the request's cancellation token, awaits one read, and answers 200 OK with that result
 * serialized as JSON. None of them takes query parameters or checks the result for null. The
 * method returns the same group it was given.
 */
using LormeVio.Connector.MicroSip.Windows.Services;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Minimal API routes that only read connector state; each GET sits beside the route that changes
/// or acts on the same thing.
/// </summary>
public static class ConnectorQueryRoutes
{
    public static RouteGroupBuilder MapConnectorQueryRoutes(this RouteGroupBuilder api)
    {
        // Served as "/api/status", one of the exact paths the licence gate lets through, so a
        // blocked user can still see status.
        api.MapGet("/status", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetStatusAsync(cancellationToken)));
        // Also exempt from the licence gate; the exemption list matches whole paths, so this
        // sub-path needs its own entry there.
        api.MapGet("/status/quick", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetQuickStatusAsync(cancellationToken)));
        // "/api/config" is exempt from the licence gate only as an exact path. The
        // "/api/config/..." reads below do not start with an exempt prefix, so they stay blocked
        // while the licence is blocked.
        api.MapGet("/config", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetEditableSettingsAsync(cancellationToken)));
        api.MapGet("/config/tapi-lines", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetAvailableTapiLinesAsync(cancellationToken)));
        api.MapGet("/config/audio-devices", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetAudioDevicesAsync(cancellationToken)));
        api.MapGet("/config/act-phone-fields", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetActPhoneFieldCatalogAsync(cancellationToken)));
        api.MapGet("/portal/client-info", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetPortalClientInfoAsync(cancellationToken)));
        api.MapGet("/microsip/call-history", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetMicroSipCallHistoryAsync(cancellationToken)));
        api.MapGet("/history-queue", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetActHistoryQueueAsync(cancellationToken)));
        api.MapGet("/recording-queue", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetRecordingQueueAsync(cancellationToken)));
        api.MapGet("/local-contacts", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetLocalContactsAsync(cancellationToken)));
        api.MapGet("/selected-contacts", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
            Results.Ok(await administrationService.GetSelectedContactsForMicroSipAsync(cancellationToken)));

        // Returning the group lets further Map calls chain on it.
        return api;
    }
}
