/*
 * Immutable record for one cached transcription result; LastAccessAt may be omitted and then
 * defaults to null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record TranscriptionCacheEntry(
    string Hash,
    string SourceFileName,
    long FileSizeBytes,
    string TranscriptText,
    string SummaryText,
    string SmoothedText,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastAccessAt = null);
