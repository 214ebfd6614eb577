/*
 * Checks for and applies softphone updates; LastVersionInfo and InstalledVersion are nullable, so
 * anything reading them must handle a missing value.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMicroSipUpdateService
{
    MicroSipVersionInfo? LastVersionInfo { get; }
    string? InstalledVersion { get; }
    Task<MicroSipUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> DownloadAndApplyAsync(CancellationToken cancellationToken);
}
