using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Activities;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Sendet einen Meeting-Eintrag an die gewählten Ziele: Portal (Kontakthistorie bei bekannter
/// Portal-Kontakt-ID, sonst Aktivität; als Folgeaufgabe immer Aktivität mit Fälligkeit), ACT! lokal
/// (Historie vom Typ ActMeetingHistoryTypeId bzw. Folge-Tätigkeit, am Datensatz über dessen
/// Rufnummer) und ACT! Web (Historie). Die Antwort nennt jedes Ziel mit seinem Ergebnis.
/// </summary>
public sealed class MeetingPortalDispatcher(
    IPortalEventPublisher portalEventPublisher,
    IConnectorPermissionsService permissionsService,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IActWebApiDirectoryClient actWebApiDirectoryClient,
    IConnectorSettingsStore settingsStore,
    ILogger<MeetingPortalDispatcher> logger) : IMeetingPortalDispatcher
{
    public async Task<ConnectorActionResult> DispatchAsync(MeetingPortalDispatchRequest request, CancellationToken cancellationToken)
    {
        if (!request.SendToPortal && !request.SendToActLocal && !request.SendToActWeb)
        {
            return ConnectorActionResult.Fail("Bitte mindestens ein Ziel auswählen.");
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        var occurredAt = request.OccurredAt ?? DateTimeOffset.Now;
        var subject = string.IsNullOrWhiteSpace(request.Subject) ? $"Meeting {request.TargetDisplayName}".Trim() : request.Subject.Trim();
        var results = new List<(string Target, ConnectorActionResult Result)>();

        if (request.SendToPortal)
        {
            var customerId = permissionsService.CustomerId;
            results.Add(("Portal", request is { AsFollowUp: false, PortalContactId: > 0 } && customerId is > 0
                ? await portalEventPublisher.CreateContactHistoryAsync(new CreateContactHistoryRequest
                {
                    CustomerId = customerId.Value,
                    ContactId = request.PortalContactId.Value,
                    Event = Truncate(subject, 100),
                    Details = Truncate(request.Description, 5000),
                    StartedAt = occurredAt,
                    EndedAt = occurredAt,
                    TenantId = string.IsNullOrWhiteSpace(settings.TenantIdentifier) ? null : settings.TenantIdentifier,
                    ClientId = string.IsNullOrWhiteSpace(settings.ClientId) ? null : settings.ClientId
                }, cancellationToken)
                : await portalEventPublisher.CreateActivityAsync(new CreateActivityRequest
                {
                    Type = request.AsFollowUp ? "Task" : "Meeting",
                    Subject = Truncate(subject, 200),
                    Description = Truncate(request.Description, 5000),
                    OccurredAt = occurredAt,
                    ContactExternalId = NullIfBlank(request.ContactExternalId),
                    CompanyExternalId = NullIfBlank(request.CompanyExternalId),
                    DueAt = request.AsFollowUp ? request.DueAt : null,
                    Priority = request.AsFollowUp ? NullIfBlank(request.Priority) : null,
                    SendCalendarInvite = request.AsFollowUp && request.SendCalendarInvite
                }, cancellationToken)));
        }

        if (request.SendToActLocal)
        {
            results.Add(("ACT!", await SendToActLocalAsync(request, subject, occurredAt, settings, cancellationToken)));
        }

        if (request.SendToActWeb)
        {
            results.Add(("ACT! Web", request.AsFollowUp
                ? ConnectorActionResult.Fail("Folgeaufgaben kann nur ACT! lokal anlegen.")
                : await actWebApiDirectoryClient.CreateCallHistoryAsync(new ActWebHistoryCreateRequest
                {
                    ContactId = request.ContactExternalId,
                    CompanyId = request.CompanyExternalId,
                    Regarding = subject,
                    Details = request.Description,
                    StartTime = occurredAt,
                    EndTime = occurredAt,
                    HistoryTypeId = settings.ActMeetingHistoryTypeId.ToString()
                }, cancellationToken)));
        }

        var lines = results.Select(r => $"{r.Target}: {(r.Result.Success ? "übertragen" : "fehlgeschlagen")}"
            + (string.IsNullOrWhiteSpace(r.Result.Message) ? string.Empty : $" ({r.Result.Message})"));
        var message = string.Join(Environment.NewLine, lines);
        var metadata = results.ToDictionary(r => r.Target, r => r.Result.Success ? "ok" : "failed");
        if (results.All(r => r.Result.Success))
        {
            return ConnectorActionResult.Ok(message, metadata);
        }

        logger.LogWarning("Meeting-Eintrag nicht an alle Ziele übertragen: {Message}", message);
        return ConnectorActionResult.Fail(message, metadata);
    }

    /// <summary>
    /// ACT! finds the record for a history by phone number, so the number is taken from the ACT!
    /// contact or company whose id the request names.
    /// </summary>
    private async Task<ConnectorActionResult> SendToActLocalAsync(
        MeetingPortalDispatchRequest request,
        string subject,
        DateTimeOffset occurredAt,
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        var ids = new[] { request.ContactExternalId, request.CompanyExternalId }.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
        var query = new ContactDirectoryFetchRequest { Query = string.IsNullOrWhiteSpace(request.TargetDisplayName) ? "*" : request.TargetDisplayName.Trim() };
        var contacts = await actFrameworkDirectoryClient.FetchDetailedContactListAsync(query, cancellationToken);
        var companies = await actFrameworkDirectoryClient.FetchDetailedCompanyListAsync(query, cancellationToken);
        var phoneNumber = contacts.Items.Concat(companies.Items)
            .FirstOrDefault(item => ids.Contains(item.ExternalId) && !string.IsNullOrWhiteSpace(item.PrimaryNumber))?.PrimaryNumber;
        if (phoneNumber is null)
        {
            return ConnectorActionResult.Fail(contacts.Success || companies.Success
                ? "Kein ACT!-Datensatz mit Rufnummer zum gewählten Kunden gefunden."
                : contacts.Message);
        }

        var key = $"meeting:{ids.FirstOrDefault()}:{occurredAt.ToUnixTimeSeconds()}";
        return request.AsFollowUp
            ? await actFrameworkDirectoryClient.CreateFollowUpActivityAsync(new ActActivityCreateRequest
            {
                ActivityKey = key,
                PhoneNumber = phoneNumber,
                Priority = NullIfBlank(request.Priority),
                Subject = subject
            }, cancellationToken)
            : await actFrameworkDirectoryClient.CreateCallHistoryAsync(new ActCallHistoryRequest
            {
                HistoryKey = key,
                EntryKind = "meeting",
                PhoneNumber = phoneNumber,
                StartedAt = occurredAt,
                EndedAt = occurredAt,
                Source = "LormeVio Meeting",
                HistoryTypeId = settings.ActMeetingHistoryTypeId,
                Regarding = subject,
                Details = request.Description
            }, cancellationToken);
    }

    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
