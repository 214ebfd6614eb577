/*
 * Registers HTTP endpoints on a caller-supplied route group for changing connector state: UI
 * theme, connector and Act web settings, local contacts, private contacts, and call lists with
 * their items and group-source lookups. Each handler gets its store or service through parameter
 * injection, runs any request checks itself, then delegates the work and maps the result to a
 * status code. Private contacts and call lists are nested groups, so their paths sit under the
 * caller's prefix.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using LormeVio.Contracts.Contacts;
using Microsoft.AspNetCore.Http;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

public static class ConnectorMutationRoutes
{
    /// <summary>
    /// Returns the same builder it was given, so the call can be chained with other mappings on
    /// that group.
    /// </summary>
    public static RouteGroupBuilder MapConnectorMutationRoutes(this RouteGroupBuilder api)
    {
        api.MapPost("/ui/theme", async (UiThemeUpdateRequest request, IConnectorSettingsStore settingsStore, CancellationToken cancellationToken) =>
        {
            // The theme is checked before settings are read, so an unknown value is rejected with
            // 400 and never persisted.
            if (!UiThemeCatalog.IsValid(request.Theme))
            {
                return Results.BadRequest(new { message = "unknown_theme" });
            }

            var settings = await settingsStore.GetAsync(cancellationToken);
            // This is a read-modify-write: the record copy replaces only UiTheme and keeps every
            // other loaded setting, and the reply echoes what the store returned.
            var saved = await settingsStore.SaveAsync(settings with { UiTheme = request.Theme }, cancellationToken);
            return Results.Ok(new { theme = saved.UiTheme });
        });
        api.MapPut("/config", async (ConnectorSettings settings, IConnectorAdministrationService administrationService, ILicenseStateService licenseStateService, CancellationToken cancellationToken) =>
        {
            var saved = await administrationService.SaveSettingsAsync(settings, cancellationToken);
            // The license state is refreshed only after the save completes, so the refresh sees
            // the new settings; if the refresh throws, the settings are already saved even though
            // the request fails.
            await licenseStateService.RefreshAsync(forceRefresh: true, cancellationToken);
            return Results.Ok(saved);
        });
        api.MapPut("/config/act-web", async (ActWebApiSettingsUpdateRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var saved = await administrationService.SaveActWebSettingsAsync(request, cancellationToken);
            return Results.Ok(saved);
        });
        api.MapPut("/local-contacts", async (IReadOnlyCollection<ContactDirectoryEntryResponse> contacts, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var saved = await administrationService.SaveLocalContactsAsync(contacts, cancellationToken);
            return Results.Ok(saved);
        });
        var privateContacts = api.MapGroup("/private-contacts");
        privateContacts.MapGet("/", async (IPrivateContactStore store, CancellationToken ct) =>
            Results.Ok(await store.GetAllAsync(ct)));
        privateContacts.MapPost("/", async (ContactDirectoryEntryResponse contact, IPrivateContactStore store, CancellationToken ct) =>
        {
            // Whitespace-only names count as missing.
            if (string.IsNullOrWhiteSpace(contact.Name))
            {
                return Results.BadRequest(new { message = "Name ist Pflichtfeld." });
            }

            // At least one of the three number fields must be non-blank; for example, a contact
            // with only a Mobile value passes.
            if (string.IsNullOrWhiteSpace(contact.Number)
                && string.IsNullOrWhiteSpace(contact.Phone)
                && string.IsNullOrWhiteSpace(contact.Mobile))
            {
                return Results.BadRequest(new { message = "Mindestens eine Telefonnummer ist erforderlich." });
            }

            var saved = await store.UpsertAsync(contact, ct);
            return Results.Ok(saved);
        });
        privateContacts.MapPut("/{externalId}", async (
            string externalId, ContactDirectoryEntryResponse contact, IPrivateContactStore store, CancellationToken ct) =>
        {
            // The route value overrides any ExternalId in the body, so the URL decides which
            // contact is upserted.
            var saved = await store.UpsertAsync(contact with { ExternalId = externalId }, ct);
            return Results.Ok(saved);
        });
        privateContacts.MapDelete("/{externalId}", async (string externalId, IPrivateContactStore store, CancellationToken ct) =>
        {
            var removed = await store.DeleteAsync(externalId, ct);
            // The store's boolean maps to 204 with no body on removal, or 404 otherwise.
            return removed ? Results.NoContent() : Results.NotFound();
        });

        var callLists = api.MapGroup("/call-lists");
        callLists.MapGet("/", async (ICallListStore store, CancellationToken ct) =>
            Results.Ok(await store.GetSummariesAsync(ct)));
        callLists.MapGet("/{listId}", async (string listId, ICallListStore store, CancellationToken ct) =>
        {
            var list = await store.GetAsync(listId, ct);
            return list is null ? Results.NotFound() : Results.Ok(list);
        });
        callLists.MapPost("/", async (CallListCreateRequest request, ICallListStore store, CancellationToken ct) =>
        {
            // Null Items counts as empty, and only items with a non-blank PhoneNumber count; a
            // list of two blank items gets 400. Blank items in an accepted list are still passed
            // to CreateAsync.
            if ((request.Items ?? Array.Empty<CallListItemInput>()).Count(i => !string.IsNullOrWhiteSpace(i.PhoneNumber)) == 0)
            {
                return Results.BadRequest(new { message = "Die Liste enthält keine Einträge mit Telefonnummer." });
            }

            var created = await store.CreateAsync(request, ct);
            return Results.Ok(created);
        });
        callLists.MapPatch("/{listId}", async (string listId, CallListRenameRequest request, ICallListStore store, CancellationToken ct) =>
        {
            var renamed = await store.RenameAsync(listId, request.Name, ct);
            return renamed is null ? Results.NotFound() : Results.Ok(renamed);
        });
        callLists.MapDelete("/{listId}", async (string listId, ICallListStore store, CancellationToken ct) =>
        {
            var removed = await store.DeleteAsync(listId, ct);
            return removed ? Results.NoContent() : Results.NotFound();
        });
        // The optional take query defaults to 300 and is clamped to 1..1000; for example, take=0
        // becomes 1 and take=5000 becomes 1000.
        callLists.MapGet("/group-sources/{source}/groups", async (string source, string? q, int? take, ICallListGroupSourceService groupSourceService, CancellationToken ct) =>
            Results.Ok(await groupSourceService.GetGroupsAsync(source, q, Math.Clamp(take ?? 300, 1, 1000), ct)));
        // Name is a non-nullable query parameter, so minimal API binding rejects a request that
        // omits it.
        callLists.MapGet("/group-sources/{source}/groups/{groupId}/members", async (string source, string groupId, string name, ICallListGroupSourceService groupSourceService, CancellationToken ct) =>
            Results.Ok(await groupSourceService.GetGroupMembersAsync(source, groupId, name, ct)));
        callLists.MapPatch("/{listId}/items/{itemId}", async (string listId, string itemId, CallListItemStatusRequest request, ICallListStore store, CancellationToken ct) =>
        {
            var updated = await store.SetItemStatusAsync(listId, itemId, request.Status, ct);
            // A null result gives 400 rather than 404, because one null covers both a missing list
            // or item and a status outside open, called, done and skipped.
            return updated is null ? Results.BadRequest(new { message = "Liste/Eintrag nicht gefunden oder Status ungültig (open|called|done|skipped)." }) : Results.Ok(updated);
        });
        return api;
    }
}
