/*
 * Carries the data for sending a meeting record to chosen targets, plus a URL to open; values are
 * set only at construction, and strings default to empty rather than null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MeetingPortalDispatchRequest
{
    public string CompanyExternalId { get; init; } = string.Empty;
    public string ContactExternalId { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? TargetDisplayName { get; init; }
    public DateTimeOffset? OccurredAt { get; init; }
    /// <summary>
    /// The only send target that is on by default; the other send flags start false.
    /// </summary>
    public bool SendToPortal { get; init; } = true;
    public bool SendToActLocal { get; init; }
    public bool SendToActWeb { get; init; }
    public bool AsFollowUp { get; init; }
    public DateTimeOffset? DueAt { get; init; }
    public string? Priority { get; init; }
    public bool SendCalendarInvite { get; init; }
    public int? PortalContactId { get; init; }
}

public sealed class OpenInBrowserRequest
{
    public string Url { get; init; } = string.Empty;
}
