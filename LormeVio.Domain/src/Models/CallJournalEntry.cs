/*
 * Models the call journal: each entry holds a call's details plus its own id, an optional related
 * CRM record and a summary. List results pair entries with recording assets, search results return
 * bare entries, and both echo page, size and total count from a query with optional search text.
 */
using LormeVio.Domain.Enums;
using LormeVio.Domain.ValueObjects;

namespace LormeVio.Domain.Models;

public sealed class CallJournalEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TenantId { get; init; }
    public CallSource Source { get; init; }
    public CallDirection Direction { get; init; }
    public string PhoneNumber { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public int DurationSeconds { get; init; }
    public string ExternalCallId { get; init; } = string.Empty;
    public string? ClientId { get; init; }
    public CrmRecordReference? RelatedRecord { get; init; }
    public string? Summary { get; init; }
}

public sealed record CallJournalItem(
    CallJournalEntry Entry,
    IReadOnlyCollection<CallRecordingAsset> Recordings);

public sealed class CallJournalQuery
{
    /// <summary>
    /// Pages start at 1 with 20 items by default; no range is enforced here.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public string? SearchText { get; init; }
}

public sealed record CallJournalListResult(
    IReadOnlyCollection<CallJournalItem> Items,
    int Page,
    int PageSize,
    int TotalCount);

public sealed record CallJournalSearchResult(
    IReadOnlyCollection<CallJournalEntry> Items,
    int Page,
    int PageSize,
    int TotalCount);
