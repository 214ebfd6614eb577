/*
 * Maps HTTP endpoints that pass call-control commands to IMicroSipCallControlService, plus one
 * read-only endpoint that reports whether a call is active. Minimal-API binding supplies each
 * handler with the service and the request's cancellation token. The transfer and DTMF endpoints
 * also bind a JSON request body. The method returns the same group it was given, so the caller can
 * chain further mappings.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

public static class ConnectorCallControlRoutes
{
    public static RouteGroupBuilder MapConnectorCallControlRoutes(this RouteGroupBuilder api)
    {
        api.MapPost("/actions/call/hangup", async (
            IMicroSipCallControlService callControl,
            CancellationToken cancellationToken) =>
        {
            var result = await callControl.HangUpAsync(cancellationToken).ConfigureAwait(false);
            // Whatever the service returns is sent with status 200. These handlers never pick
            // another status code, so callers must read any outcome from the body.
            return Results.Ok(result);
        });

        api.MapPost("/actions/call/answer", async (
            IMicroSipCallControlService callControl,
            CancellationToken cancellationToken) =>
        {
            var result = await callControl.AnswerAsync(cancellationToken).ConfigureAwait(false);
            return Results.Ok(result);
        });

        api.MapPost("/actions/call/reject", async (
            IMicroSipCallControlService callControl,
            CancellationToken cancellationToken) =>
        {
            var result = await callControl.RejectAsync(cancellationToken).ConfigureAwait(false);
            return Results.Ok(result);
        });

        api.MapPost("/actions/call/reconnect-audio", async (
            IMicroSipCallControlService callControl,
            CancellationToken cancellationToken) =>
        {
            var result = await callControl.ReconnectAudioAsync(cancellationToken).ConfigureAwait(false);
            return Results.Ok(result);
        });

        api.MapPost("/actions/call/transfer", async (
            CallTransferRequest request,
            IMicroSipCallControlService callControl,
            CancellationToken cancellationToken) =>
        {
            // A missing PhoneNumber becomes an empty string, so the service always gets a non-null
            // value and decides how to treat an empty number.
            var result = await callControl.TransferAsync(request.PhoneNumber ?? string.Empty, cancellationToken).ConfigureAwait(false);
            return Results.Ok(result);
        });

        api.MapPost("/actions/call/dtmf", async (
            CallDtmfRequest request,
            IMicroSipCallControlService callControl,
            CancellationToken cancellationToken) =>
        {
            // A missing Digits value likewise becomes an empty string before it reaches the
            // service.
            var result = await callControl.SendDtmfAsync(request.Digits ?? string.Empty, cancellationToken).ConfigureAwait(false);
            return Results.Ok(result);
        });

        // This endpoint makes no service call. It reads the flag straight from
        // IConnectorRuntimeState and returns a body such as {"isCallActive": true}.
        api.MapGet("/call/state", (IConnectorRuntimeState runtimeState) =>
            Results.Ok(new { isCallActive = runtimeState.IsCallActive }));

        return api;
    }
}
