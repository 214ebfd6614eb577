/*
 * Input for creating an activity; its data-annotation attributes mark required fields and maximum
 * string lengths for any validator that reads them.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Activities;

public sealed class CreateActivityRequest
{
    /// <summary>
    /// Type defaults to Note, so omitting it still passes Required, while Subject's empty default
    /// fails it.
    /// </summary>
    [Required]
    [MaxLength(32)]
    public string Type { get; init; } = "Note";

    [Required]
    [MaxLength(200)]
    public string Subject { get; init; } = string.Empty;

    [MaxLength(5000)]
    public string Description { get; init; } = string.Empty;

    public DateTimeOffset? OccurredAt { get; init; }

    [MaxLength(128)]
    public string? ContactExternalId { get; init; }

    [MaxLength(128)]
    public string? CompanyExternalId { get; init; }

    public DateTimeOffset? DueAt { get; init; }
    [MaxLength(16)]
    public string? Priority { get; init; }
    public bool SendCalendarInvite { get; init; }
    [MaxLength(128)]
    public string? AssignedToUserId { get; init; }
}
