/*
 * Declares MicroSip control: starting, restarting, resolving its system path, applying
 * configuration with or without a restart, reading its call history, handling hook requests and
 * dialing. Hook handling returns a plain Task, with the same signature as the method of that name
 * on IAudioAutomationService.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorMicroSipAdministration
{
    Task<ConnectorActionResult> StartMicroSipAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> RestartMicroSipAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> ResolveMicroSipSystemPathAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> ApplyMicroSipConfigurationAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> ApplyMicroSipConfigurationAndRestartAsync(CancellationToken cancellationToken);

    Task<MicroSipCallHistorySnapshot> GetMicroSipCallHistoryAsync(CancellationToken cancellationToken);

    Task HandleMicroSipHookAsync(MicroSipHookRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Dialing takes a TestDialRequest and reports the outcome as a ConnectorActionResult.
    /// </summary>
    Task<ConnectorActionResult> DialAsync(TestDialRequest request, CancellationToken cancellationToken);
}
