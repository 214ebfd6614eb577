/*
 * Immutable record describing one stored call recording of a tenant: external ids, direction,
 * number, timing, consent, file metadata, storage path and optional transcript, summary and
 * protocol text. Being a record, it compares by value, and altered copies are made with
 * with-expressions.
 */
using System;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed record CallRecordingAsset
{
    public string RecordingId { get; init; } = string.Empty;
    public Guid TenantId { get; init; }
    public Guid? CallJournalId { get; init; }
    public string ExternalRecordingId { get; init; } = string.Empty;
    public string ExternalCallId { get; init; } = string.Empty;
    public CallDirection Direction { get; init; } = CallDirection.Inbound;
    public string PhoneNumber { get; init; } = string.Empty;
    /// <summary>
    /// StartedAt and UploadedAt both default to the clock at construction, so an instance built
    /// without them carries its creation time rather than the real call or upload time.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; init; }
    public int DurationSeconds { get; init; }
    public string ConsentStatus { get; init; } = string.Empty;
    public bool? ConsentGranted { get; init; }
    public string? ConsentSummary { get; init; }
    public DateTimeOffset UploadedAt { get; init; } = DateTimeOffset.UtcNow;
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = "application/octet-stream";
    public long FileSize { get; init; }
    public string StoragePath { get; init; } = string.Empty;
    public string? TranscriptText { get; init; }
    public string? SummaryText { get; init; }
    public string? ProtocolText { get; init; }
}
