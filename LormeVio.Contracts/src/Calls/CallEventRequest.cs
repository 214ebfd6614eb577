/*
 * Describes an incoming call event, with data-annotation attributes marking the required fields
 * and their maximum lengths for model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Calls;

public sealed class CallEventRequest
{
    [Required, MaxLength(50)] public string Source { get; init; } = "Connector";
    [Required, MaxLength(50)] public string Direction { get; init; } = "Unknown";
    [Required, MaxLength(64)] public string PhoneNumber { get; init; } = string.Empty;
    /// <summary>
    /// When the sender omits this, it defaults to the UTC time at which the object is created.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    /// <summary>
    /// Stays zero unless set, because nothing here derives it from the timestamps.
    /// </summary>
    public int DurationSeconds { get; init; }
    [Required, MaxLength(128)] public string ExternalCallId { get; init; } = string.Empty;
    [MaxLength(128)] public string? ClientId { get; init; }
    public Guid? TenantId { get; init; }
}
