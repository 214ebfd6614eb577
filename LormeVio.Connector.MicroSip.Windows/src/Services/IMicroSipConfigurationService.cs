using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMicroSipConfigurationService
{
    /// <summary>
    /// Returns null when no configuration path can be resolved.
    /// </summary>
    Task<string?> ResolveConfigurationPathAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Import may fail, so the result comes back as a snapshot rather than as an exception to
    /// handle.
    /// </summary>
    Task<MicroSipProfileImportSnapshot> TryReadProfilesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Writes the currently saved connector settings into the softphone configuration.
    /// </summary>
    Task<ConnectorActionResult> ApplyCurrentSettingsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Erkennt alle auf dem System installierten MicroSip-Versionen.
    /// </summary>
    Task<IReadOnlyCollection<MicroSipInstallationInfo>> ScanInstallationsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Fuehrt die gefundenen MicroSip-Installationen zu einer Installation zusammen.
    /// </summary>
    Task<MicroSipConsolidationResult> ConsolidateInstallationsAsync(CancellationToken cancellationToken);
}
