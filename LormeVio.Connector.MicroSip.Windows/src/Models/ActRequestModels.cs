namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// A call history entry for the local CRM. HistoryKey (or else ExternalCallId) keys the dedupe;
/// without HistoryTypeId the type follows EntryKind and whether the call was answered.
/// </summary>
public sealed class ActCallHistoryRequest
{
    public string? HistoryKey { get; init; }
    public string EntryKind { get; init; } = string.Empty;
    public string? ExternalCallId { get; init; }
    public string PhoneNumber { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public int DurationSeconds { get; init; }
    public string Source { get; init; } = string.Empty;
    public string? ExternalRecordingId { get; init; }
    public int? HistoryTypeId { get; init; }
    public string? Regarding { get; init; }
    public string? Details { get; init; }
}

/// <summary>
/// A follow-up activity in the local CRM; ActivityKey keys the dedupe.
/// </summary>
public sealed class ActActivityCreateRequest
{
    public string ActivityKey { get; init; } = string.Empty;
    public string? ExternalCallId { get; init; }
    public string PhoneNumber { get; init; } = string.Empty;
    public string? ScheduledForUserId { get; init; }
    public string? Priority { get; init; }
    public string? Subject { get; init; }
}

public sealed class ActLocalContactCreateRequest
{
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Company { get; init; }
    public string? BusinessPhone { get; init; }
    public string? MobilePhone { get; init; }
    public string? EmailAddress { get; init; }
}

/// <summary>
/// The same contact form as ActLocalContactCreateRequest, sent to the CRM's web API.
/// </summary>
public sealed class ActWebContactCreateRequest
{
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Company { get; init; }
    public string? BusinessPhone { get; init; }
    public string? MobilePhone { get; init; }
    public string? EmailAddress { get; init; }
}

public sealed class ActWebHistoryCreateRequest
{
    public string ContactId { get; init; } = string.Empty;
    public string CompanyId { get; init; } = string.Empty;
    public string? Regarding { get; init; }
    public string? Details { get; init; }
    public DateTimeOffset StartTime { get; init; }
    public DateTimeOffset EndTime { get; init; }
    public int DurationSeconds { get; init; }
    public string HistoryTypeId { get; init; } = string.Empty;
    public string? PhoneNumber { get; init; }
}

/// <summary>
/// The CRM web API connection as the settings hold it (ConnectorSettings.ActWebApi*); tested or
/// saved as one.
/// </summary>
public sealed class ActWebApiSettingsUpdateRequest
{
    public string? ActWebApiBaseUrl { get; init; }
    public string? ActWebApiDatabase { get; init; }
    public string? ActWebApiUsername { get; init; }
    public string? ActWebApiPassword { get; init; }
}

/// <summary>
/// Sent to the CRM plug-in's navigation pipe as camelCase JSON (entityType, entityId).
/// </summary>
public sealed class ActPluginNavigationRequest
{
    public string EntityType { get; init; } = string.Empty;
    public string EntityId { get; init; } = string.Empty;
}

/// <summary>
/// The phone-number field names read from contacts and companies, from the settings'
/// ActContactPhoneFields and ActCompanyPhoneFields.
/// </summary>
public sealed record ActPhoneFieldCatalog(
    IReadOnlyCollection<string> ContactFields,
    IReadOnlyCollection<string> CompanyFields);
