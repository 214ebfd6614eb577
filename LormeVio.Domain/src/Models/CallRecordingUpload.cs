/*
 * Input shape for a new recording: it mirrors the asset's call, consent, file and text fields but
 * has no tenant, recording id, file size, storage path or upload time.
 */
using System;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed class CallRecordingUpload
{
    public string ExternalRecordingId { get; init; } = string.Empty;
    /// <summary>
    /// ExternalCallId and ConsentStatus have no initializer, so unlike the other strings they are
    /// null when omitted. Likewise Direction takes the enum's zero value, not the explicit Inbound
    /// default the asset uses.
    /// </summary>
    public string ExternalCallId { get; init; }
    public CallDirection Direction { get; init; }
    public string PhoneNumber { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; init; }
    public int DurationSeconds { get; init; }
    public string ConsentStatus { get; init; }
    public bool? ConsentGranted { get; init; }
    public string? ConsentSummary { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = "application/octet-stream";
    public string? TranscriptText { get; init; }
    public string? SummaryText { get; init; }
    public string? ProtocolText { get; init; }
}
