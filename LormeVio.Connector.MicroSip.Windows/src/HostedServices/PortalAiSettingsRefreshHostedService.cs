using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Keeps the portal AI settings cache fresh. Asks every minute; the cache goes to the portal only
/// when due: every 2 hours, 5 minutes before the Mistral key expires, 1 minute after a failure.
/// </summary>
public sealed class PortalAiSettingsRefreshHostedService(
    IPortalAiSettingsCacheService aiSettingsCacheService,
    ILogger<PortalAiSettingsRefreshHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await aiSettingsCacheService.GetSettingsAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Portal-AI-Einstellungen konnten nicht aktualisiert werden — nächster Lauf in {Interval}.", Interval);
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
