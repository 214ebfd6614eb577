/*
 * Declares the audio automation entry points: reloading configuration, reading a status snapshot,
 * testing the ring signal and consent prompt, and receiving MicroSip hook requests.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IAudioAutomationService
{
    Task RefreshConfigurationAsync(CancellationToken cancellationToken);

    Task<AudioAutomationStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestRingSignalAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestConsentPromptAsync(CancellationToken cancellationToken);

    Task HandleMicroSipHookAsync(MicroSipHookRequest request, CancellationToken cancellationToken);
}
