using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMicroSipCallControlService
{
    /// <summary>
    /// Each call-control action reports success or failure through ConnectorActionResult instead of
    /// throwing.
    /// </summary>
    Task<ConnectorActionResult> HangUpAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> AnswerAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> RejectAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reconnecting audio is separate from answering and hanging up. It is meant for an already
    /// active call.
    /// </summary>
    Task<ConnectorActionResult> ReconnectAudioAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Transfers the active call to <paramref name="phoneNumber"/>.
    /// </summary>
    Task<ConnectorActionResult> TransferAsync(string phoneNumber, CancellationToken cancellationToken);

    /// <summary>
    /// Sends DTMF digits on the active call.
    /// </summary>
    Task<ConnectorActionResult> SendDtmfAsync(string digits, CancellationToken cancellationToken);
}
