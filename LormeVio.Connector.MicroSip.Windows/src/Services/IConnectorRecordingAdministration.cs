/*
 * Declares recording administration. It covers forwarding pending recordings, changing recording
 * state, testing the ring signal and consent prompt, reading and clearing the queue, previewing AI
 * processing, and deleting one recording. Several members have the same signatures as members of
 * ICallRecordingForwarder and IAudioAutomationService.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorRecordingAdministration
{
    Task<ConnectorActionResult> ForwardPendingRecordingsAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> ChangeRecordingStateAsync(RecordingStateChangeRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestRingSignalAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestConsentPromptAsync(CancellationToken cancellationToken);

    Task<RecordingQueueSnapshot> GetRecordingQueueAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Clearing takes only a cancellation token and reports a ConnectorActionResult, the same
    /// signature as the forwarder's DeleteAllRecordingsAsync.
    /// </summary>
    Task<ConnectorActionResult> ClearRecordingQueueAsync(CancellationToken cancellationToken);

    Task<RecordingAiPreviewResult> PreviewRecordingAiAsync(
        RecordingAiPreviewRequest request,
        CancellationToken cancellationToken);

    Task<ConnectorActionResult> DeleteRecordingAsync(DeleteRecordingRequest request, CancellationToken cancellationToken);
}
