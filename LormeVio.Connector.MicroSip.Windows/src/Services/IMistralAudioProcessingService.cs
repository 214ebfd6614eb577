/*
 * AI-backed audio and text processing: a connection test, full recording processing, summary and
 * transcript smoothing, free prompts, image analysis and recording-consent evaluation; most of
 * these return a MistralTextGenerationResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMistralAudioProcessingService
{
    Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken);
    Task<MistralRecordingProcessingResult> ProcessRecordingAsync(
        string filePath,
        CallRecordingUploadRequest recording,
        CancellationToken cancellationToken,
        bool allowWhenDisabled = false,
        bool forceSmoothingAndSummary = false);
    Task<MistralTextGenerationResult> CreateSummaryAsync(
        CallRecordingUploadRequest recording,
        string transcriptText,
        CancellationToken cancellationToken,
        bool allowWhenDisabled = false);
    /// <summary>
    /// allowWhenDisabled defaults to true here but to false for CreateSummaryAsync; C# fills in
    /// default arguments at the call site from the declared type, so callers through this interface
    /// get these values and not any defaults declared on the implementing class.
    /// </summary>
    Task<MistralTextGenerationResult> SmoothTranscriptAsync(
        CallRecordingUploadRequest recording,
        string transcriptText,
        CancellationToken cancellationToken,
        bool allowWhenDisabled = true);
    Task<MistralTextGenerationResult> GenerateTextAsync(
        string prompt,
        string modelOverride,
        CancellationToken cancellationToken);
    Task<MistralTextGenerationResult> AnalyzeImageAsync(
        byte[] imageBytes,
        string prompt,
        CancellationToken cancellationToken);
    Task<RecordingConsentEvaluationResult> EvaluateRecordingConsentAsync(
        CallRecordingUploadRequest recording,
        string transcriptText,
        string correctedText,
        string consentPrompt,
        CancellationToken cancellationToken);
}
