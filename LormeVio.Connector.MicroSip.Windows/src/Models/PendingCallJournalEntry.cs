/*
 * Mutable record for a call waiting in a journal, holding timing, direction, number, identifiers
 * and a retry counter, with defaults so an entry built without arguments is valid.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class PendingCallJournalEntry
{
    /// <summary>
    /// Defaults to a fresh GUID in "N" format, 32 hex digits without hyphens, so every new entry
    /// gets its own identifier.
    /// </summary>
    public string CallId { get; init; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset StartedAt { get; init; }

    public string Source { get; init; } = "Connector";

    public string Direction { get; init; } = "Unknown";

    public string PhoneNumber { get; init; } = string.Empty;

    public string ExternalCallId { get; init; } = string.Empty;

    /// <summary>
    /// Captured in UTC when the object is constructed, not when it is stored.
    /// </summary>
    public DateTimeOffset EnqueuedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? AnsweredAt { get; init; }

    public DateTimeOffset? EndedAt { get; init; }

    public int DurationSeconds { get; init; }

    public string? ClientId { get; init; }

    /// <summary>
    /// The only settable property, so the failure count can be raised on the existing instance.
    /// </summary>
    public int FailedAttempts { get; set; }
}
