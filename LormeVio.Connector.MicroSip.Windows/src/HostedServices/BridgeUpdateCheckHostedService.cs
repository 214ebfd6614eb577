/*
 * Runs a background loop that waits two minutes after the host starts. After that, every twelve
 * hours it reads the settings and, only when update notifications are enabled, asks the update
 * service for a check, logging the message when an update is available. A failed check is logged
 * as a warning and the loop goes on; cancellation ends it quietly.
 */
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Checks the portal's version feed shortly after startup and then twice a day, while the
/// update notifications (EnableAutoUpdateNotifications) are on; the result stays with the update
/// service for the UI.
/// </summary>
public sealed class BridgeUpdateCheckHostedService(
    IBridgeUpdateService updateService,
    IConnectorSettingsStore settingsStore,
    ILogger<BridgeUpdateCheckHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var settings = await settingsStore.GetAsync(stoppingToken);
                    if (settings.EnableAutoUpdateNotifications)
                    {
                        var result = await updateService.CheckForUpdateAsync(stoppingToken);
                        if (result.UpdateAvailable)
                        {
                            logger.LogInformation("{Message}", result.Message);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than logged as a failed check, so it reaches
                    // the outer handler and ends the loop.
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Bridge-Update-Prüfung fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
                }

                // The delay also runs after a failure, so a failing check is tried again only
                // after the full interval.
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
