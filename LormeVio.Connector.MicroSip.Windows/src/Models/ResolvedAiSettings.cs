/*
 * Immutable record holding the resolved AI transcription settings, their source, daily minute
 * allowances, chosen models and quota status.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Positional record with value equality over all parameters; the API key, its expiry, status
/// message and both prompts are nullable.
/// </summary>
public sealed record ResolvedAiSettings(
    string Source,
    string? StatusMessage,
    bool EnableRecordingTranscription,
    string MistralBaseUrl,
    string? MistralApiKey,
    DateTimeOffset? MistralApiKeyExpiresAt,
    int TranscriptionIncludedMinutesPerDay,
    int TranscriptionExtraMinutesPerDay,
    string MistralTranscriptionModel,
    string MistralTextModel,
    string MistralVisionModel,
    string MistralLanguage,
    bool MistralCreateSummary,
    bool MistralSmoothTranscript,
    string? MistralSummaryPrompt,
    string? MistralSmoothingPrompt,
    TranscriptionQuotaStatus UsageStatus
);
