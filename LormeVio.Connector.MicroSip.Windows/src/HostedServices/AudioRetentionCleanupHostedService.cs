/*
 * Waits two minutes after startup, then runs the audio-retention cleanup and waits six hours
 * between runs until the host stops. A failed run is logged and the loop keeps going, while
 * cancellation ends the service without an error.
 */
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Periodic audio-retention cleanup: runs shortly after startup, then every few hours.
/// </summary>
public sealed class AudioRetentionCleanupHostedService(
    IAudioRetentionCleanupService cleanupService,
    ILogger<AudioRetentionCleanupHostedService> logger) : BackgroundService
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
                    await cleanupService.RunAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer handler ends the loop at shutdown instead of logging
                    // it as a failed run.
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Audio-Aufbewahrungs-Bereinigung fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
                }

                // The interval is counted from the end of each run, so a run's own duration adds
                // to the spacing.
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
