/*
 * Declares the recording queue: read its snapshot, preview AI processing of a recording, delete
 * one or all recordings, and forward pending ones. Deletions and forwarding report a
 * ConnectorActionResult, while the preview returns its own result type.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ICallRecordingForwarder
{
    Task<RecordingQueueSnapshot> GetQueueAsync(CancellationToken cancellationToken);

    Task<RecordingAiPreviewResult> PreviewProcessingAsync(RecordingAiPreviewRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> DeleteRecordingAsync(DeleteRecordingRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Löscht alle Aufnahmen.
    /// </summary>
    Task<ConnectorActionResult> DeleteAllRecordingsAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> ForwardPendingRecordingsAsync(CancellationToken cancellationToken);
}
