/*
 * Carries one telephony call from a source, keyed by tenant and external call id, with optional
 * answer and end times.
 */
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed class CallEvent
{
    public CallSource Source { get; init; }
    public CallDirection Direction { get; init; }
    public string PhoneNumber { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    /// <summary>
    /// Given as stated, not computed here from StartedAt and EndedAt.
    /// </summary>
    public int DurationSeconds { get; init; }
    public Guid TenantId { get; init; }
    public string ExternalCallId { get; init; } = string.Empty;
    public string? ClientId { get; init; }
}
