/*
 * Processes one recording file into a MistralRecordingProcessingResult, using the
 * ConnectorSettings passed in with that call.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IExternalRecordingTranscriptionService
{
    Task<MistralRecordingProcessingResult> ProcessRecordingAsync(
        string filePath,
        CallRecordingUploadRequest recording,
        ConnectorSettings settings,
        CancellationToken cancellationToken);
}
