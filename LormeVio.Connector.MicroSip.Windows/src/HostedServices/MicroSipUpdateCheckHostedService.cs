using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Periodic MicroSIP update: with EnableMicroSipAutoUpdate, checks the release feed every
/// MicroSipUpdateCheckIntervalDays and applies an offered update (which the service skips during a
/// call or maintenance, so the next day's pass tries again).
/// </summary>
public sealed class MicroSipUpdateCheckHostedService(
    IMicroSipUpdateService updateService,
    IConnectorSettingsStore settingsStore,
    ILogger<MicroSipUpdateCheckHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTimeOffset? lastCheckedAt = null;
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var settings = await settingsStore.GetAsync(stoppingToken);
                    var due = lastCheckedAt is null || DateTimeOffset.UtcNow - lastCheckedAt >= TimeSpan.FromDays(settings.MicroSipUpdateCheckIntervalDays);
                    if (settings.EnableMicroSipAutoUpdate && due)
                    {
                        // The update checks the feed itself; a failed check or a skipped or failed update is
                        // tried again at the next pass.
                        var applied = await updateService.DownloadAndApplyAsync(stoppingToken);
                        lastCheckedAt = applied.Success ? DateTimeOffset.UtcNow : lastCheckedAt;
                        logger.LogInformation("MicroSIP-Update-Prüfung: {Message}", applied.Message);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "MicroSIP-Update-Prüfung fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
                }

                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
