/*
 * Transcription quota checked against the ConnectorSettings passed in: GetStatusAsync reads usage,
 * CanProcessAsync decides for one recording by a nullable id and a duration in seconds, and
 * RegisterProcessedAsync records it and returns a status.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ITranscriptionQuotaStore
{
    Task<TranscriptionQuotaStatus> GetStatusAsync(ConnectorSettings settings, CancellationToken cancellationToken);

    Task<TranscriptionQuotaDecision> CanProcessAsync(
        string? recordingId,
        int durationSeconds,
        ConnectorSettings settings,
        CancellationToken cancellationToken);

    Task<TranscriptionQuotaStatus> RegisterProcessedAsync(
        string? recordingId,
        int durationSeconds,
        ConnectorSettings settings,
        CancellationToken cancellationToken);
}
