using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Controls the softphone process. StartAsync and StopIfRunningAsync are idempotent: being already
/// in the target state counts as success.
/// </summary>
public interface IMicroSipProcessService
{
    Task<ConnectorActionResult> EnsureRunningAsync(CancellationToken cancellationToken);

    /// <summary>Startet MicroSip, sofern der Prozess nicht schon laeuft (der gewünschte Endzustand). Laeuft er bereits, ist das ein Erfolg, kein Fehler.</summary>
    Task<ConnectorActionResult> StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Beendet MicroSip nur, wenn der Prozess aktuell laeuft -- sonst einfach Erfolg.
    /// </summary>
    Task<ConnectorActionResult> StopIfRunningAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> RestartAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> DialAsync(DialCommand command, CancellationToken cancellationToken);
    Task<bool> IsRunningAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reads the call history and any pending client events from the softphone.
    /// </summary>
    Task<MicroSipCallHistorySnapshot> GetCallHistoryAsync(CancellationToken cancellationToken);
    Task<IReadOnlyCollection<MicroSipClientEvent>> CapturePendingEventsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Callers should check this before restarting or stopping the softphone.
    /// </summary>
    Task<bool> IsCallInProgressAsync(CancellationToken cancellationToken);
}
