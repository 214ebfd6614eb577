/*
 * Declares the connector's Act administration. It covers starting Act, reading system info,
 * opening a contact or searching by phone and opening it, loading history types, installing the
 * plugin, managing the history queue, and loading a contact's bridge call history.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorActAdministration
{
    Task<ConnectorActionResult> StartActAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> GetActSystemInfoAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same ActPluginNavigationRequest as OpenEntityAsync on the plugin navigation
    /// client.
    /// </summary>
    Task<ConnectorActionResult> OpenActContactAsync(ActPluginNavigationRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> SearchActLocalAndOpenAsync(string phoneNumber, CancellationToken cancellationToken);

    Task<ActHistoryTypeFetchResult> LoadActHistoryTypesAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> InstallActPluginAsync(CancellationToken cancellationToken);

    Task<ActHistoryQueueSnapshot> GetActHistoryQueueAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Completion is set through a request object here, while the history store's
    /// SetCompletionAsync takes a key and a flag.
    /// </summary>
    Task<ConnectorActionResult> SetActHistoryQueueCompletionAsync(ActHistoryQueueCompletionRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> ClearActHistoryQueueAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Holt die Bridge-Anrufhistorie zu einem Kontakt.
    /// </summary>
    Task<BridgeContactHistoryFetchResult> LoadBridgeContactHistoryAsync(
        BridgeContactHistoryRequest request,
        CancellationToken cancellationToken);
}
