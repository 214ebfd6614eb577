/*
 * Feedback form fields; Category defaults to "feedback", Rating to 0, and ContactEmail may be
 * null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class FeedbackSubmissionRequest
{
    public string Category { get; init; } = "feedback";

    public int Rating { get; init; }

    public string Subject { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? ContactEmail { get; init; }

    public bool AllowFollowUp { get; init; }
}
