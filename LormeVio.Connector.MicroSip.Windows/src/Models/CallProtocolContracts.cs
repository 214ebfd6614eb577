/*
 * Two immutable records carry call-protocol state: one pairs a MicroSip client event with portal
 * and history action results and feature flags, the other holds a recording's timing, file, texts,
 * consent and upload results.
 */
using System;
using LormeVio.Contracts;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// The action results are nullable, so an update can carry an event for which no publish or history
/// action result exists.
/// </summary>
public sealed record CallProtocolEventUpdate(
    MicroSipClientEvent Event,
    ConnectorActionResult? PortalPublishResult,
    ConnectorActionResult? PortalHistoryResult,
    ConnectorActionResult? ActHistoryResult,
    bool RecordingEnabled,
    bool RecordingForwardingEnabled,
    bool TranscriptionEnabled,
    bool PortalAvailable,
    bool ActRoutingAvailable);

/// <summary>
/// EndedAt is nullable alongside a non-null DurationSeconds.
/// </summary>
public sealed record CallProtocolRecordingUpdate(
    string? PhoneNumber,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int DurationSeconds,
    string? FilePath,
    string? ExternalRecordingId,
    string? ExternalCallId,
    string? TranscriptText,
    string? SummaryText,
    string? ProtocolText,
    string? ConsentOutcome,
    string? ConsentSummary,
    bool ConsentBlockingApplied,
    ConnectorActionResult? PortalUploadResult,
    ConnectorActionResult? ActHistoryResult);
