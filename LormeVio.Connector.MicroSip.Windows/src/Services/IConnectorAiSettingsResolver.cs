/*
 * Declares reading resolved AI settings and transcription quota, and checking a recording against
 * the quota or charging it by id and duration.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorAiSettingsResolver
{
    Task<ResolvedAiSettings> GetResolvedSettingsAsync(CancellationToken cancellationToken);

    Task<TranscriptionQuotaStatus> GetQuotaStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Liefert den aktuellen Quota-Status. Mit <c>forceProbe = true</c> wird ein frischer
    /// Wert ermittelt.
    /// </summary>
    Task<TranscriptionQuotaStatus> GetQuotaStatusAsync(bool forceProbe, CancellationToken cancellationToken);

    /// <summary>
    /// CanProcessAsync and RegisterProcessedAsync take the same nullable recording id and duration
    /// in seconds, so a check and the later registration can use the same values.
    /// </summary>
    Task<TranscriptionQuotaDecision> CanProcessAsync(string? recordingId, int durationSeconds, CancellationToken cancellationToken);

    Task<TranscriptionQuotaStatus> RegisterProcessedAsync(string? recordingId, int durationSeconds, CancellationToken cancellationToken);
}
