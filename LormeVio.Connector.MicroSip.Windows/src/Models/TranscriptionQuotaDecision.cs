/*
 * Pairs an allowed flag and optional message with the quota status.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record TranscriptionQuotaDecision(
    bool Allowed,
    bool AlreadyCounted,
    string? Message,
    TranscriptionQuotaStatus Status);
