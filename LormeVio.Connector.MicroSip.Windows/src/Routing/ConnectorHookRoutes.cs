/*
 * Receives MicroSip call events over a POST hook and keeps the shared call-active flag in the
 * runtime state in step with them. Start and answer events set the flag, end and busy events clear
 * it, and every request is then passed to the administration service, which answers with accepted
 * = true.
 */
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Laufzeit-Schnittstellen fuer MicroSip und Windows-Helfer.
/// </summary>
public static class ConnectorHookRoutes
{
    /// Registriert die Hook-Routen fuer MicroSip.
    public static RouteGroupBuilder MapConnectorHookRoutes(this RouteGroupBuilder api)
    {
        api.MapPost("/hooks/microsip", async (
            MicroSipHookRequest request,
            IConnectorAdministrationService administrationService,
            IConnectorRuntimeState runtimeState,
            CancellationToken cancellationToken) =>
        {
            // The event type is trimmed and lowercased first, so " Call-End " matches "call-end";
            // a null or unknown type leaves the flag unchanged.
            switch (request.EventType?.Trim().ToLowerInvariant())
            {
                case "call-start":
                case "call-answer":
                    runtimeState.SetCallActive(true);
                    break;

                case "call-end":
                case "call-busy":
                    runtimeState.SetCallActive(false);
                    break;
            }

            // This runs after the flag update and for every event type, including unknown or
            // missing ones, so the administration service sees each request.
            await administrationService.HandleMicroSipHookAsync(request, cancellationToken);
            // Only reached when the administration service completes without throwing.
            return Results.Ok(new { accepted = true });
        });

        return api;
    }
}
