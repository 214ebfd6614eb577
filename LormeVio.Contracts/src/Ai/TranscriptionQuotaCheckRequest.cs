/*
 * Validated request asking whether one recording of a given length fits the transcription quota.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Ai;

public sealed class TranscriptionQuotaCheckRequest
{
    [Required]
    [MaxLength(512)]
    public string ExternalRecordingId { get; init; } = string.Empty;

    /// <summary>
    /// At most 86400 seconds, one day.
    /// </summary>
    [Range(1, 86400)]
    public int DurationSeconds { get; init; }
}
