/*
 * Result records for the Mistral pipeline: one for turning a recording into transcript, summary
 * and smoothed text, one for plain text generation. Each has Ok and Fail factories; Fail sets
 * Success false and the main text to empty, so callers test Success rather than checking text for
 * null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record MistralRecordingProcessingResult(
    bool Success,
    string Message,
    string TranscriptText,
    string? SummaryText,
    string? SmoothedText,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    /// The transcript is always given, while summary and smoothed text may be null even on success.
    /// </summary>
    public static MistralRecordingProcessingResult Ok(string message, string transcriptText, string? summaryText, string? smoothedText,
        IReadOnlyDictionary<string, string>? metadata = null) =>
        new(true, message, transcriptText, summaryText, smoothedText, metadata);

    /// <summary>
    /// Summary and smoothed text become null on failure; metadata may still be passed along.
    /// </summary>
    public static MistralRecordingProcessingResult Fail(string message, IReadOnlyDictionary<string, string>? metadata = null) =>
        new(false, message, string.Empty, null, null, metadata);
}

public sealed record MistralTextGenerationResult(
    bool Success,
    string Message,
    string OutputText,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static MistralTextGenerationResult Ok(string message, string outputText, IReadOnlyDictionary<string, string>? metadata = null) =>
        new(true, message, outputText, metadata);

    public static MistralTextGenerationResult Fail(string message, IReadOnlyDictionary<string, string>? metadata = null) =>
        new(false, message, string.Empty, metadata);
}
