/*
 * Immutable record bundling the transcription switch, Mistral connection details with API key and
 * expiry, daily minute allowances, model and language choices, summary and smoothing options, and
 * quota status.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalAiSettingsSnapshot(
    bool EnableRecordingTranscription,
    string MistralBaseUrl,
    string MistralApiKey,
    bool HasApiKey,
    DateTimeOffset? MistralApiKeyExpiresAt,
    int TranscriptionIncludedMinutesPerDay,
    int TranscriptionExtraMinutesPerDay,
    string MistralTranscriptionModel,
    string MistralTextModel,
    string MistralVisionModel,
    string MistralLanguage,
    bool MistralCreateSummary,
    bool MistralSmoothTranscript,
    TranscriptionQuotaStatus UsageStatus);
