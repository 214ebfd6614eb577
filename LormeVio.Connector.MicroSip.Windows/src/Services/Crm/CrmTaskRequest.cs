/*
 * Immutable record with value equality carrying one CRM task: key, phone number, subject, details
 * and due time are required.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.Crm;

/// <summary>
/// Omitted optional members are null, except Priority ("Normal") and SendCalendarInvite (false).
/// </summary>
public sealed record CrmTaskRequest(
    string TaskKey,
    string PhoneNumber,
    string Subject,
    string Details,
    DateTimeOffset DueAt,
    string? ExternalCallId = null,
    DateTimeOffset? EndAt = null,
    string? Priority = "Normal",
    bool SendCalendarInvite = false,
    string? EntityType = null,
    string? EntityId = null,
    string? AssigneeUserId = null,
    string? AssigneeDisplayName = null,
    int? ActivityTypeId = null);
