/*
 * Positional record that reports a transcription quota check together with its usage status.
 */
namespace LormeVio.Domain.Models;

public sealed record TranscriptionQuotaDecision(
    bool Allowed,
    bool AlreadyCounted,
    string? Message,
    TranscriptionUsageStatus Status);
