/*
 * Defines the data exchanged for call recordings: a record describing a stored recording with its
 * consent, transcript, summary and protocol text, an upload request whose string lengths are
 * checked by data-annotation attributes, an upload result, and a request to dial a number. Upload
 * limits come from CallRecordingUploadLimits constants, while dial limits are literal numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Calls;

public sealed record CallRecordingResponse(
    string RecordingId,
    string ExternalRecordingId,
    string? ExternalCallId,
    string Direction,
    string PhoneNumber,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int DurationSeconds,
    string? ConsentStatus,
    bool? ConsentGranted,
    string? ConsentSummary,
    DateTimeOffset UploadedAt,
    string FileName,
    string ContentType,
    long FileSize,
    string? DownloadUrl,
    string? TranscriptText,
    string? SummaryText,
    string? ProtocolText);

public sealed class CallRecordingUploadRequest
{
    [Required]
    [MaxLength(CallRecordingUploadLimits.ExternalRecordingIdMaxLength)]
    public string ExternalRecordingId { get; init; } = string.Empty;

    [MaxLength(CallRecordingUploadLimits.ExternalCallIdMaxLength)]
    public string? ExternalCallId { get; init; }

    /// <summary>
    /// Because Direction starts as "Unknown", Required fails only when a caller sets it to null,
    /// empty or whitespace.
    /// </summary>
    [Required]
    [MaxLength(CallRecordingUploadLimits.DirectionMaxLength)]
    public string Direction { get; init; } = "Unknown";

    [Required]
    [MaxLength(CallRecordingUploadLimits.PhoneNumberMaxLength)]
    public string PhoneNumber { get; init; } = string.Empty;

    /// <summary>
    /// The default is taken when the object is built, so an omitted start time becomes the
    /// request's creation moment.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? EndedAt { get; init; }

    /// <summary>
    /// No range attribute applies, so zero or negative durations pass validation.
    /// </summary>
    public int DurationSeconds { get; init; }

    [MaxLength(CallRecordingUploadLimits.ConsentStatusMaxLength)]
    public string? ConsentStatus { get; init; }

    public bool? ConsentGranted { get; init; }

    [MaxLength(CallRecordingUploadLimits.ConsentSummaryMaxLength)]
    public string? ConsentSummary { get; init; }

    /// <summary>
    /// The three text fields carry no MaxLength, so their size is unbounded.
    /// </summary>
    public string? TranscriptText { get; init; }

    public string? SummaryText { get; init; }

    public string? ProtocolText { get; init; }
}

public sealed record CallRecordingUploadResponse(
    string Status,
    string Message,
    string? RecordingId,
    Guid? CallId,
    string? DownloadUrl);

public sealed class DialCallRequest
{
    [Required]
    [MaxLength(64)]
    public string PhoneNumber { get; init; } = string.Empty;

    [MaxLength(128)]
    public string? ContactId { get; init; }

    [MaxLength(50)]
    public string? TelephonySystem { get; init; }

    [MaxLength(200)]
    public string? Subject { get; init; }

    [MaxLength(128)]
    public string? ClientId { get; init; }
}
