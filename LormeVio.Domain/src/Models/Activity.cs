/*
 * Describes one tenant activity with init-only properties, optionally tied to a contact and a
 * company through CRM record references.
 */
using LormeVio.Domain.Enums;
using LormeVio.Domain.ValueObjects;

namespace LormeVio.Domain.Models;

public sealed class Activity
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TenantId { get; init; }
    public ActivityType Type { get; init; } = ActivityType.Note;
    public string Subject { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the construction time in UTC when not set.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
    public string? CreatedBy { get; init; }
    public CrmRecordReference? RelatedContact { get; init; }
    public CrmRecordReference? RelatedCompany { get; init; }
}
