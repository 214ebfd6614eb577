using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// One call as the call protocol window tracks it. Mutable: the tracking and transcription steps
/// update it in place, and ToSnapshot projects it for the window and the web workspace.
/// </summary>
public sealed class TrackedCallSession
{
    public string SessionId { get; set; } = string.Empty;

    public string? PhoneNumber { get; set; }

    /// <summary>"Inbound" or "Outbound" as the call events report it.</summary>
    public string Direction { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public DateTimeOffset RequestedAt { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? AnsweredAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }

    public int DurationSeconds { get; set; }

    public string? ExternalCallId { get; set; }

    public string? ExternalRecordingId { get; set; }

    public string? RecordingFilePath { get; set; }

    public string? TranscriptText { get; set; }

    public string? SummaryText { get; set; }

    public string? ProtocolText { get; set; }

    public string? TranscriptionStatus { get; set; }

    public bool ConsentGranted { get; set; }

    public bool Captured { get; set; }

    /// <summary>"contact" or "company" as the dial request names the record ContactId points to.</summary>
    public string? EntityType { get; set; }

    public string? ContactId { get; set; }

    public string? ActWebEntityId { get; set; }

    public string? PortalEventStatus { get; set; }

    public string? ActHistoryStatus { get; set; }

    public UnknownNumberResearchSnapshot? UnknownNumberResearch { get; set; }

    public bool UnknownNumberResearchInFlight { get; set; }

    /// <summary>The phone number key the running or last research was started for.</summary>
    public string? UnknownNumberResearchPhoneKey { get; set; }
}
