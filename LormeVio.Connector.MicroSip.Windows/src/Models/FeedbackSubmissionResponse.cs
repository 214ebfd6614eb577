/*
 * Feedback submission outcome. Success must be set, and OccurredAt defaults to the UTC time at
 * which the object is constructed. The Portal fields hold the portal delivery flag, status code
 * and message.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class FeedbackSubmissionResponse
{
    public required bool Success { get; init; }

    public string? Message { get; init; }

    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;

    public string? ReferenceId { get; init; }

    public bool PortalDelivered { get; init; }

    public int? PortalStatusCode { get; init; }

    public string? PortalMessage { get; init; }
}
