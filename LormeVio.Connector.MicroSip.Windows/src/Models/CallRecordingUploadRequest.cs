/*
 * Init-only request that carries a recording's file path with its call metadata, consent fields
 * and optional transcript, summary and protocol text. FilePath and ExternalRecordingId must be set
 * in the object initializer.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class CallRecordingUploadRequest
{
    public required string FilePath { get; init; }

    public required string ExternalRecordingId { get; init; }

    public string? ExternalCallId { get; init; }

    public string Direction { get; init; } = "Unknown";

    public string PhoneNumber { get; init; } = string.Empty;

    /// <summary>
    /// Unless set, this takes the UTC time at which the object is created.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? EndedAt { get; init; }

    public int DurationSeconds { get; init; }

    public string? ConsentStatus { get; init; }

    public bool? ConsentGranted { get; init; }

    public string? ConsentSummary { get; init; }

    public string? TranscriptText { get; init; }

    public string? SummaryText { get; init; }

    public string? ProtocolText { get; init; }
}
