using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Periodic transcript-cache cleanup with the TTL from the settings (TranscriptionCacheTtlDays; zero
/// or less keeps entries): runs shortly after startup, then every few hours.
/// </summary>
public sealed class TranscriptionCacheCleanupHostedService(
    ITranscriptionCacheStore cacheStore,
    IConnectorSettingsStore settingsStore,
    ILogger<TranscriptionCacheCleanupHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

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
                    await cacheStore.CleanupExpiredAsync(settings.TranscriptionCacheTtlDays, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Transkript-Cache-Bereinigung fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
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
