namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// What a remembered history entry was about, kept with it in the history queue.
/// </summary>
public sealed class ActHistoryQueueContext
{
    public string? ExternalCallId { get; init; }
    public string? PhoneNumber { get; init; }
    public string? Direction { get; init; }
    public string? EntryKind { get; init; }
    public string? Source { get; init; }
    public string? Regarding { get; init; }
    public int HistoryTypeId { get; init; }
}

/// <summary>
/// One remembered history key with its outcome ("created", "no-match", ...), the CRM history id
/// when one was made, and whether the user marked it completed.
/// </summary>
public sealed record ActHistoryQueueEntry(
    string HistoryKey,
    string Outcome,
    string? ActHistoryId,
    ActHistoryQueueContext? Context,
    DateTimeOffset RecordedAt,
    bool Completed);

public sealed record ActHistoryQueueSnapshot(IReadOnlyCollection<ActHistoryQueueEntry> Entries);

public sealed record ActHistoryQueueCompletionRequest(string HistoryKey, bool Completed);
