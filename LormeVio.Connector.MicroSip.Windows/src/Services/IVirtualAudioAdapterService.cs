/*
 * Manages a virtual audio adapter driver: it reads status and applies level-control settings,
 * while building a package, installing from a request and uninstalling each report through a
 * ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IVirtualAudioAdapterService
{
    Task<VirtualAudioAdapterStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>Uebernimmt die Pegelsteuerungs-Einstellungen, ohne den Treiber neu zu installieren.</summary>
    Task SyncLevelControlSettingsAsync(ConnectorSettings settings, CancellationToken cancellationToken);

    Task<ConnectorActionResult> BuildPackageAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> InstallAsync(VirtualAudioAdapterInstallRequest request, CancellationToken cancellationToken);
    Task<ConnectorActionResult> UninstallAsync(CancellationToken cancellationToken);
}
