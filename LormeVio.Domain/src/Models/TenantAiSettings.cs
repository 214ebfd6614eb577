/*
 * Immutable per-tenant AI configuration that holds the transcription switch, the Mistral
 * connection and model choices, and the daily minute allowances, with a default for any value an
 * initializer leaves out.
 */
namespace LormeVio.Domain.Models;

public sealed record TenantAiSettings
{
    public Guid TenantId { get; init; }

    public string TenantIdentifier { get; init; } = string.Empty;

    public bool EnableRecordingTranscription { get; init; }

    public string MistralBaseUrl { get; init; } = "https://api.mistral.ai";

    public string? MistralApiKey { get; init; }

    public DateTimeOffset? MistralApiKeyExpiresAt { get; init; }

    /// <summary>
    /// Included minutes default to 60 per day, while extra minutes default to zero.
    /// </summary>
    public int TranscriptionIncludedMinutesPerDay { get; init; } = 60;

    public int TranscriptionExtraMinutesPerDay { get; init; }

    public string MistralTranscriptionModel { get; init; } = "voxtral-mini-latest";

    public string MistralTextModel { get; init; } = "mistral-small-latest";

    public string MistralLanguage { get; init; } = "de";

    public bool MistralCreateSummary { get; init; }

    public bool MistralSmoothTranscript { get; init; } = true;

    /// <summary>
    /// The default is taken when the record is constructed, so each instance without an explicit
    /// value gets its own timestamp.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
