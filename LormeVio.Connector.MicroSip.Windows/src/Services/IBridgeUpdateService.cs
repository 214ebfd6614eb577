using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Besides the check and download operations, this service exposes the last result as state so the
/// UI can read it without starting a new check.
/// </summary>
public interface IBridgeUpdateService
{
    /// <summary>
    /// Liefert das letzte Check-Ergebnis.
    /// </summary>
    BridgeUpdateCheckResult LastCheckResult { get; }

    /// <summary>
    /// Zeitpunkt der letzten erfolgreichen Pruefung; null vor dem ersten erfolgreichen Check.
    /// </summary>
    DateTimeOffset? LastSuccessfulCheckAt { get; }

    Task<BridgeUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// progress is optional. Pass an IProgress to report download progress.
    /// </summary>
    Task<ConnectorActionResult> DownloadAndLaunchUpdateAsync(
        CancellationToken cancellationToken,
        IProgress<UpdateDownloadProgress>? progress = null);

    /// <summary>
    /// Liefert den aktuell ermittelten Bridge-Betriebszustand.
    /// </summary>
    BridgeOperationalState GetOperationalState();
}
