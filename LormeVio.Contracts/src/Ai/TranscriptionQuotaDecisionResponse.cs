/*
 * Quota check result: allowed or not, whether already counted, plus current usage.
 */
namespace LormeVio.Contracts.Ai;

public sealed record TranscriptionQuotaDecisionResponse(
    bool Allowed,
    bool AlreadyCounted,
    string Message,
    TranscriptionUsageStatusResponse Status);
