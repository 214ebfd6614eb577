/*
 * Immutable records that carry a session identifier with text or transcription state; they hold no
 * logic beyond the positional construction and value equality that records provide.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record CallProtocolOpenRecordRequest(string SessionId, string Target);

public sealed record CallProtocolTranscriptionRequest(string SessionId);

public sealed record CallProtocolUpdateTextRequest(
    string SessionId,
    string SummaryText,
    string TranscriptText,
    string ProtocolText);

/// <summary>
/// StartedAt and CompletedAt are nullable, so a snapshot can be built before either timestamp is
/// known.
/// </summary>
public sealed record CallProtocolTranscriptionStatusSnapshot(
    string SessionId,
    string Status,
    string Message,
    bool HasAudioFile,
    bool HasResult,
    string TranscriptText,
    string CorrectedText,
    string SummaryText,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt);
