namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// A tracked call as the call protocol window and the web workspace show it. TranscriptionStatus is
/// the job status (idle, running, completed, failed), TranscriptionMessage the last message of it.
/// </summary>
public sealed record CallProtocolSessionSnapshot(
    string SessionId,
    string DisplayName,
    string? CompanyName,
    string? TranscriptText,
    string? SummaryText,
    string? ProtocolText,
    string? PhoneNumber,
    string Direction,
    DateTimeOffset RequestedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? AnsweredAt,
    DateTimeOffset? EndedAt,
    int DurationSeconds,
    bool HasAudioFile,
    string TranscriptionStatus,
    string? TranscriptionMessage,
    bool ConsentGranted,
    bool Captured,
    string? PortalEventStatus,
    string? ActHistoryStatus,
    UnknownNumberResearchSnapshot? UnknownNumberResearch);

/// <summary>
/// A follow-up (ACT! activity) for one session; a blank subject is built from the call.
/// </summary>
public sealed record CallProtocolFollowUpRequest(
    string SessionId,
    string? Subject = null,
    string? ScheduledForUserId = null,
    string? Priority = null);

/// <summary>
/// Where a history export of the call protocol goes: Chronik is the CRM's history (ACT!).
/// </summary>
public enum LormeVioHistoryExportTarget
{
    Chronik
}

/// <summary>
/// The transcription or summary job of one session. StartedAt and CompletedAt stay null until
/// that stage has happened; a new state is made with `with`.
/// </summary>
public sealed record CallProtocolTranscriptionJobState
{
    public string Status { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? TranscriptText { get; init; }

    public string? CorrectedText { get; init; }

    public string? SummaryText { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? CompletedAt { get; init; }
}

public sealed record CallProtocolQuickActionRequest(string SessionId, string? Action);

/// <summary>
/// Manual history for one session. Each target has its own subject and description; blank ones
/// fall back to Subject and Description.
/// </summary>
public sealed record CallProtocolHistoryRequest
{
    public string SessionId { get; init; } = string.Empty;

    public bool SendToPortal { get; init; }

    public bool SendToAct { get; init; }

    public bool SendToActWeb { get; init; }

    public string? Subject { get; init; }

    public string? Description { get; init; }

    public string? PortalSubject { get; init; }

    public string? PortalDescription { get; init; }

    public string? ActSubject { get; init; }

    public string? ActDescription { get; init; }

    public int? PortalContactId { get; init; }
}
