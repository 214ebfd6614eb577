using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Restarts MicroSIP when it has ended: with AutoStartClient and MicroSIP as the call client, every
/// PollIntervalSeconds, except while MicroSIP is being maintained (installed or updated).
/// </summary>
public sealed class MicroSipProcessWatchdogHostedService(
    IMicroSipProcessService processService,
    IConnectorSettingsStore settingsStore,
    IConnectorRuntimeState runtimeState,
    ILogger<MicroSipProcessWatchdogHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                var interval = TimeSpan.FromSeconds(10);
                try
                {
                    var settings = await settingsStore.GetAsync(stoppingToken);
                    interval = TimeSpan.FromSeconds(Math.Max(5, settings.PollIntervalSeconds));
                    if (settings.AutoStartClient
                        && DesktopCallClientKinds.Normalize(settings.PreferredCallClient) == DesktopCallClientKinds.MicroSip
                        && !runtimeState.IsMicroSipMaintenance
                        && !await processService.IsRunningAsync(stoppingToken))
                    {
                        var result = await processService.StartAsync(stoppingToken);
                        logger.LogInformation("MicroSIP lief nicht und wurde neu gestartet: {Message}", result.Message);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "MicroSIP-Prozessüberwachung fehlgeschlagen — nächster Lauf in {Interval}.", interval);
                }

                await Task.Delay(interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
