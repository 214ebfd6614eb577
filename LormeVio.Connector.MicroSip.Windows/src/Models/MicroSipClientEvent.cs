/*
 * Describes one MicroSIP call event; unset values fall back to defaults, so a bare instance reads
 * as an ended call of unknown direction.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MicroSipClientEvent
{
    public string EventType { get; init; } = "call-ended";

    public string Direction { get; init; } = "Unknown";

    public string PhoneNumber { get; init; } = string.Empty;

    /// <summary>
    /// Each instance gets a fresh 32-hex-digit id without dashes unless one is supplied.
    /// </summary>
    public string CallId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? AnsweredAt { get; init; }

    public DateTimeOffset? CompletedAt { get; init; }

    public int DurationSeconds { get; init; }

    public bool SuppressUserNotification { get; init; }
}
