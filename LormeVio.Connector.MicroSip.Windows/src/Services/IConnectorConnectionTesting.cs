/*
 * Declares connection tests for the portal, the Act framework, Mistral and directory sources, plus
 * reading portal client info. Most tests return a ConnectorActionResult; client info can also be
 * fetched as its own result type.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorConnectionTesting
{
    Task<ConnectorActionResult> TestPortalConnectionAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestActFrameworkConnectionAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestMistralConnectionAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> TestSelectedDirectoryConnectionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Tests a directory source described in the request, not the currently selected one.
    /// </summary>
    Task<ConnectorActionResult> TestDirectorySourceConnectionAsync(
        DirectorySourceProbeRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes Act web API settings inside an update request, so values supplied by the caller are
    /// what get tested.
    /// </summary>
    Task<ConnectorActionResult> TestActWebSettingsAsync(
        ActWebApiSettingsUpdateRequest request,
        CancellationToken cancellationToken);

    Task<ConnectorActionResult> ProbePortalClientInfoAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Ruft die im Portal hinterlegten Client-Infos ab.
    /// </summary>
    Task<LormeVioClientInfoFetchResult> GetPortalClientInfoAsync(CancellationToken cancellationToken);
}
