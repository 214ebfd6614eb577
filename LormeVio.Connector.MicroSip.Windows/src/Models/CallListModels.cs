namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Records compare by value, so two items with the same Id but a different Status or timestamp are
/// not equal.
/// </summary>
public sealed record CallListItem(
    string Id,
    string Name,
    string PhoneNumber,
    string CompanyName,
    string Email,
    string Notes,
    string Status,
    DateTimeOffset? LastCalledAt,
    DateTimeOffset? CompletedAt);

/// <summary>
/// A call list with its items; UpdatedAt moves on every change.
/// </summary>
public sealed record CallList(
    string Id,
    string Name,
    string SourceType,
    string SourceDescription,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<CallListItem> Items);

/// <summary>
/// Has the same header fields as CallList, but TotalCount and OpenCount take the place of the Items
/// list.
/// </summary>
public sealed record CallListSummary(
    string Id,
    string Name,
    string SourceType,
    string SourceDescription,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int TotalCount,
    int OpenCount);

/// <summary>
/// Has no Id, CreatedAt or UpdatedAt, and its items are CallListItemInput rather than CallListItem.
/// </summary>
public sealed record CallListCreateRequest(
    string Name,
    string SourceType,
    string SourceDescription,
    IReadOnlyList<CallListItemInput> Items);
