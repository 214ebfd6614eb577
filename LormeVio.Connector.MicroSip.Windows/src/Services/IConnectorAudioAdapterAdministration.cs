/*
 * Declares building the virtual audio adapter package, installing it from a request, and
 * uninstalling it, each reporting a ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorAudioAdapterAdministration
{
    Task<ConnectorActionResult> BuildVirtualAudioAdapterPackageAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> InstallVirtualAudioAdapterAsync(VirtualAudioAdapterInstallRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> UninstallVirtualAudioAdapterAsync(CancellationToken cancellationToken);
}
