/*
 * Request and response shapes for recording a contact-history entry such as a phone call, held as
 * plain init-only properties with no validation or behavior. The response carries an Id and
 * SourceSystem beside a subset of the request's fields.
 */
namespace LormeVio.Contracts.Activities;

public sealed class CreateContactHistoryRequest
{
    public string Event { get; init; } = string.Empty;

    /// <summary>
    /// These two are non-nullable, so an omitted value arrives as 0 rather than null.
    /// </summary>
    public int CustomerId { get; init; }
    public int ContactId { get; init; }

    public string? Details { get; init; }

    public string? PhoneNumber { get; init; }
    public string? Direction   { get; init; }
    public string? CallStatus  { get; init; }
    public int? DurationSeconds { get; init; }

    /// <summary>
    /// These timestamps are DateTimeOffset values, so each keeps the offset the caller sent with
    /// it.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }

    public string? ExternalCallId { get; init; }

    public int? AnfrageId { get; init; }
    public string? TenantId { get; init; }
    public string? ClientId { get; init; }
}

public sealed class CreateContactHistoryResponse
{
    public int? Id { get; init; }

    public int? CustomerId { get; init; }
    public int? ContactId { get; init; }

    public string? Event { get; init; }

    public string? Details { get; init; }

    public string? SourceSystem { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public string? ExternalCallId { get; init; }
}
