/*
 * Holds a recording queue snapshot, its entries, and the results of checking each recording for
 * consent and previewing it with AI. Each queue entry carries optional timestamps and outcome
 * strings for the portal, transcript, transcript history and consent stages. Consent results come
 * from four factories that set Success, Decision and ConsentGranted together. A small helper turns
 * any transcription mode string into one of two constants. The request types carry only a
 * recording id or a pair of flags.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class RecordingQueueSnapshot
{
    public required ConnectorActionResult Result { get; init; }
    public string RecordingDirectory { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a snapshot built without items gives an empty collection
    /// rather than null.
    /// </summary>
    public IReadOnlyCollection<RecordingQueueEntry> Items { get; init; } = Array.Empty<RecordingQueueEntry>();
}

public sealed class RecordingQueueEntry
{
    public string RecordingId { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string PhoneNumber { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public DateTimeOffset LastWriteTime { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public int DurationSeconds { get; init; }
    public DateTimeOffset? PortalUploadedAt { get; init; }
    public DateTimeOffset? TranscriptProcessedAt { get; init; }
    public DateTimeOffset? TranscriptHistoryWrittenAt { get; init; }
    public DateTimeOffset? ConsentEvaluatedAt { get; init; }
    public string? PortalOutcome { get; init; }
    public string? TranscriptOutcome { get; init; }
    public string? ConsentOutcome { get; init; }
    /// <summary>
    /// Three-valued, like the consent result's field: true, false, or null when no clear decision
    /// is stored.
    /// </summary>
    public bool? ConsentGranted { get; init; }
    public string? ConsentSummary { get; init; }
    public string? ArtifactPath { get; init; }
}

/// <summary>
/// Success means the evaluation ran, not that consent was given. It is true for granted, denied and
/// unclear. ConsentGranted is true for granted, false for denied, and null for unclear and failed.
/// </summary>
public sealed record RecordingConsentEvaluationResult(
    bool Success,
    string Decision,
    bool? ConsentGranted,
    string Summary,
    string? Evidence,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static RecordingConsentEvaluationResult Granted(
        string summary,
        string? evidence,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        return new RecordingConsentEvaluationResult(
            Success: true,
            Decision: "granted",
            ConsentGranted: true,
            Summary: summary,
            Evidence: evidence,
            Metadata: metadata);
    }

    public static RecordingConsentEvaluationResult Denied(
        string summary,
        string? evidence,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        return new RecordingConsentEvaluationResult(
            Success: true,
            Decision: "denied",
            ConsentGranted: false,
            Summary: summary,
            Evidence: evidence,
            Metadata: metadata);
    }

    /// <summary>
    /// Unlike Granted and Denied, evidence may be left out here.
    /// </summary>
    public static RecordingConsentEvaluationResult Unclear(
        string summary,
        string? evidence = null,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        return new RecordingConsentEvaluationResult(
            Success: true,
            Decision: "unclear",
            ConsentGranted: null,
            Summary: summary,
            Evidence: evidence,
            Metadata: metadata);
    }

    /// <summary>
    /// The only factory that sets Success to false, and it always drops the evidence.
    /// </summary>
    public static RecordingConsentEvaluationResult Failed(
        string summary,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        return new RecordingConsentEvaluationResult(
            Success: false,
            Decision: "failed",
            ConsentGranted: null,
            Summary: summary,
            Evidence: null,
            Metadata: metadata);
    }
}

public sealed class RecordingAiPreviewRequest
{
    public string RecordingId { get; init; } = string.Empty;
}

public sealed class DeleteRecordingRequest
{
    public string RecordingId { get; init; } = string.Empty;
}

public sealed class RecordingAiPreviewResult
{
    public required ConnectorActionResult Result { get; init; }
    public RecordingQueueEntry? Entry { get; init; }
    public string? TranscriptText { get; init; }
    public string? CorrectedText { get; init; }
    public string? SummaryText { get; init; }
}

public static class RecordingTranscriptionModes
{
    public const string LocalMistral = "local-mistral";
    public const string ServerUpload = "server-upload";

    /// <summary>
    /// The value is trimmed and lower-cased before the comparison, so " Server-Upload " becomes
    /// ServerUpload. Null, empty or unknown values all fall back to LocalMistral.
    /// </summary>
    public static string Normalize(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized == ServerUpload ? ServerUpload : LocalMistral;
    }

    /// <summary>
    /// Normalize already returns one of the two constants, so an exact ordinal comparison is
    /// enough.
    /// </summary>
    public static bool IsServerUpload(string? value) => string.Equals(
        Normalize(value),
        ServerUpload,
        StringComparison.Ordinal);
}

public sealed class RecordingStateChangeRequest
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Defaults to true when an initializer leaves it out, so callers must set false to opt out.
    /// </summary>
    public bool ApplyConfiguration { get; init; } = true;
}
